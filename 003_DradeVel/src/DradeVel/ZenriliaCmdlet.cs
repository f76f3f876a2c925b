using System;
using System.Linq;
using System.Text;
using System.Management.Automation;
using ZendaBex;

namespace DradeVel
{
    /// <summary>
    /// Base for all gateway cmdlets. BeginProcessing opens or reuses the shared connection in
    /// Zenrilia.g_zenrilia, ProcessRecord calls Run, and EndProcessing closes the shared UDP client. Derived
    /// cmdlets only implement Run and use the zenrilia property.
    /// </summary>
    public abstract class ZenriliaCmdlet : PSCmdlet
    {
        private string _Identity;
        private string _UserName;
        private string _UserPassword;
        private string _ShellPrompt;
        /// <summary>
        /// Zero is the sentinel that makes the Timeout getter fall back to the ZenriliaTimeout session
        /// variable, so 5000 stays in effect unless a caller passes 0 explicitly.
        /// </summary>
        private uint _Timeout = 5000; // default timeout for connect and wait for answer

        public abstract void Run();

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Serial number, IP address of OfficeMaster Gate or keyword 'local' for SBA gateway.")]
        public string Identity
        {
            get { return _Identity; }
            set { _Identity = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Username to use for login at OfficeMaster Gate (optional, defaults to values from registry or factory defaults)")]
        public string UserName
        {
            // An unset parameter falls back to the ZenriliaUserName session variable; the result may be
            // null if that variable is not defined.
            get { 
                if(string.IsNullOrEmpty(_UserName))
                {
                    return GetVariableValue("ZenriliaUserName") as string;
                }
                return _UserName; 
            }
            set { _UserName = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "User password to use for login at OfficeMaster Gate (optional, defaults to values from registry or factory defaults)")]
        [ValidateNotNullOrEmpty]
        public string UserPassword
        {
            get
            {
                if (string.IsNullOrEmpty(_UserPassword))
                {
                    return GetVariableValue("ZenriliaUserPassword") as string;
                }
                return _UserPassword;
            }
            set { _UserPassword = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Prompt character at OfficeMaster Gate Shell (optional, defaults to values from registry or factory defaults)")]
        public string ShellPrompt
        {
            get
            {
                if (string.IsNullOrEmpty(_ShellPrompt))
                {
                    return GetVariableValue("ZenriliaShellPrompt") as string;
                }
                return _ShellPrompt;
            }
            set { _ShellPrompt = value; }
        }
        
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Time to wait (in msec) for an established connection to ZENRILIA or time to wait to get an UDP answer (default=5000)")]
        public uint Timeout
        {
            // Passing 0 reads ZenriliaTimeout from the session. The unboxing cast throws if that
            // variable is missing or is not a uint.
            get
            {
                if (this._Timeout == 0)
                {
                    return (uint)GetVariableValue("ZenriliaTimeout");
                }
                return this._Timeout;
            }
            set 
            { 
                _Timeout = value; 
            }
        }

        protected Zenrilia zenrilia { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            WriteDebug("Identity:" + Identity);
            
            // check if there is already an open connection to an ZENRILIA and continue to use this connection in that case
            if (Zenrilia.g_zenrilia != null)
            {
                // Reuse requires every connection setting to match exactly, and an IP address to
                // have been resolved. Any difference disposes the old connection, so switching
                // targets never reuses a stale session.
                if (Zenrilia.g_zenrilia.m_sIdentity == Identity
                    && Zenrilia.g_zenrilia.UserName == UserName
                    && Zenrilia.g_zenrilia.UserPassword == UserPassword
                    && Zenrilia.g_zenrilia.ShellPrompt == ShellPrompt
                    && Zenrilia.g_zenrilia.Timeout == Timeout
                    && !string.IsNullOrEmpty(Zenrilia.g_zenrilia.ZenriliaIpAddress))
                {
                    zenrilia = Zenrilia.g_zenrilia;
                    return;
                }
                else
                {
                    Zenrilia.g_zenrilia.Dispose();
                    Zenrilia.g_zenrilia = null;
                }
            }
            // The shared UDP client is closed before each new connection so that a new Zenrilia
            // instance does not find a socket left over from an earlier lookup.
            if (Zenrilia.g_udpClient != null)
            {
                Zenrilia.g_udpClient.Close();
                Zenrilia.g_udpClient = null;
            }
            try
            {
                // establish a new connection
                Zenrilia.g_zenrilia = zenrilia = new Zenrilia(Identity, UserName, UserPassword, ShellPrompt, this.Timeout);
                WriteDebug("zenrilia.ZenriliaIpAddress:" + zenrilia.ZenriliaIpAddress);
                WriteDebug("zenrilia.ZenriliaSerialNumber:" + zenrilia.ZenriliaSerialNumber);
                WriteDebug("zenrilia.ZenriliaFound:" + zenrilia.ZenriliaFound);
                if (string.IsNullOrEmpty(zenrilia.ErrorString) == false)
                {
                    WriteWarning(zenrilia.ErrorString);
                }
                // if no gateway is listed yet, wait for the gateway to retrieve its ip address
                if (zenrilia.list.Count <= 0 && !zenrilia.Wait5secsForIpAddress(zenrilia.Timeout))
                {
                    zenrilia.Close();
                    throw new Exception("no connection to gateway");
                }
            }
            catch (Exception ex)
            {
                // Connection failures end the cmdlet with a terminating error, so Run never executes
                // with a null or unconnected zenrilia.
                if (Zenrilia.g_udpClient != null)
                {
                    Zenrilia.g_udpClient.Close();
                    Zenrilia.g_udpClient = null;
                }
                ThrowTerminatingError(new ErrorRecord(ex, "ZenriliaConnectionFailed", ErrorCategory.ConnectionError, Identity));
            }
        }

        protected override void EndProcessing()
        {
            // Closing the UDP client here, but not the Zenrilia connection, keeps g_zenrilia open for reuse
            // by the next cmdlet in the same session.
            if (Zenrilia.g_udpClient != null)
            {
                Zenrilia.g_udpClient.Close();
                Zenrilia.g_udpClient = null;
            }
            base.EndProcessing();
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            try
            {
                // run the cmdlet if cmdlets could be initialized correctly
                Run();
            }
            catch (Exception ex)
            {
                // write the exception to the debug stream and throw the exception
                WriteDebug(Object2String(ex, typeof(Exception), 2, 2));
                // Rethrowing with "throw ex" replaces the stack trace with this frame; the full
                // exception was already written to the debug stream just above.
                throw ex;
            }
        }

        /// <summary>
        /// Dumps the public properties of obj as indented text for debugging. Each nesting level
        /// adds two spaces of indent and uses up one unit of reflectionDepth. For example, depth 2
        /// allows two nested levels, and the third level prints "&lt;reflection depth
        /// exceeded&gt;". obj must not be null, because ToString is called on it first.
        /// </summary>
        public static string Object2String(object obj, Type objType, int indentLevel, int reflectionDepth)
        {
            if (reflectionDepth < 0)
            {
                return "<reflection depth exceeded>";
            }

            StringBuilder sb = new StringBuilder();
            string indentString = new string(' ', indentLevel * 2);

            sb.AppendLine(obj.ToString());

            System.Reflection.PropertyInfo[] pi = objType.GetProperties();
            foreach (System.Reflection.PropertyInfo info in pi)
            {
                // A property getter that throws is skipped silently, so a single failing property
                // does not stop the rest of the dump.
                try
                {
                    if (info.PropertyType.IsArray)
                    {
                        try
                        {
                            sb.AppendLine(String.Format("{0}{1}[]: ", indentString, info.Name));
                            // Array elements are formatted using the declared element type, not
                            // each element's runtime type, so properties that exist only on
                            // subclasses are not shown.
                            Array arr = (Array)info.GetValue(obj, null);
                            foreach (object o in arr)
                            {
                                sb.AppendLine(Object2String(o, info.PropertyType.GetElementType(), indentLevel + 1, reflectionDepth - 1));
                            }
                        }
                        catch
                        {
                        }
                        continue;
                    }
                    if (info.PropertyType.IsEnum)
                    {
                        sb.AppendLine(String.Format("{0}{1}: {2}", indentString, info.Name, info.GetValue(obj, null)));
                        continue;
                    }
                    else if (info.PropertyType.IsValueType)
                    {
                        sb.AppendLine(String.Format("{0}{1}: {2}", indentString, info.Name, info.GetValue(obj, null)));
                        continue;
                    }
                    else if (info.PropertyType.IsGenericParameter)
                    {
                        sb.Append(String.Format("{0}{1}: ", indentString, info.Name));
                        sb.AppendLine(Object2String(info.GetValue(obj, null), info.PropertyType, indentLevel + 1, reflectionDepth - 1));
                        continue;
                    }
                    sb.AppendLine(String.Format("{0}{1}: {2}", indentString, info.Name, info.GetValue(obj, null)));
                }
                catch
                {
                }
            }

            return sb.ToString();
        }
    }
}
