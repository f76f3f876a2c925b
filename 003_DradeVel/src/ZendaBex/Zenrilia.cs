/*
 * Talks to a gateway device over four channels: OMCC text requests over UDP port 3216, shell
 * commands over SSH, file transfers over SFTP, and status commands over a telnet connection on
 * port 3214. The constructor turns the given identity into a five-digit serial, an IP address or
 * both. When no address is known it broadcasts a discovery request, and ReceiveCallback, running
 * on a socket thread, fills in the address from a matching reply. Higher-level calls wait for that
 * address with Wait5secsForIpAddress and open SSH or SFTP sessions lazily on first use.
 * Configuration reads download /data/config.cfg to a temporary file, parse it with the foam
 * wrapper and return NameValueList pairs. One static UdpClient is shared by every instance, while
 * each instance keeps its own sessions, address and serial; failures in the SFTP helpers call
 * Close, which drops both sessions and clears the address and serial.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Jscape.Ssh;
using Jscape.Sftp;
using MinimalisticTelnet;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using foam_cswrapper;
using System.Threading;

namespace ZendaBex
{
    /// <summary>
    /// Access to a gateway through UDP (OMCC), SSH and SFTP
    /// </summary>
    public class Zenrilia : IDisposable
    {
        /// <summary>
        /// One UDP socket for the whole process, shared by every instance. GetUdpResponse creates
        /// it on first need. Dispose or a failing constructor closes it and sets it to null, so the
        /// next request on any instance creates a fresh one.
        /// </summary>
        internal static UdpClient g_udpClient = null;
        /// <summary>
        /// Local bind address for the shared socket: any interface, port 3216, the same port
        /// requests are sent to. It is also handed to each receive as the starting endpoint, which
        /// EndReceive overwrites with the sender's address.
        /// </summary>
        internal static IPEndPoint g_udpEndpoint = new IPEndPoint(IPAddress.Any, 3216);
        internal static Zenrilia g_zenrilia = null;

        /// <summary>
        /// Set by ReceiveCallback on a socket thread and polled every 50 ms by GetUdpResponse. It
        /// is cleared before each request so that an earlier reply cannot end the new wait.
        /// </summary>
        private bool m_bMessageReceived = false;

        private bool m_bFound = false;

        /// <summary>
        /// Start of the current UDP wait. GetUdpResponse sets it when sending, and ReceiveCallback
        /// moves it to now whenever it skips an unrelated datagram, which restarts the wait. With
        /// Timeout 5000 and a stray packet arriving after 3 s, the wait can last until about 8 s.
        /// </summary>
        private DateTime m_dtLastDT;

        /// <summary>
        /// Serial as a five-digit, zero-padded string placed in every OMCC request header. "00000"
        /// means the serial is unknown, and it switches ReceiveCallback into discovery when no
        /// address is known either. After a failed name lookup or a failed constructor it can hold
        /// an exception message instead, and Close sets it to null.
        /// </summary>
        private string m_sSerNum = null;
        /// <summary>
        /// The identity exactly as passed in. The constructor works on its local copy, which it may
        /// replace (null becomes "00000", LOCAL becomes the registry value), without touching this
        /// field.
        /// </summary>
        internal readonly string m_sIdentity;
        /// <summary>
        /// Device address as text, empty until the constructor or ReceiveCallback resolves it.
        /// Wait5secsForIpAddress, InitSSH and InitSFTP all test it, so nothing over SSH or SFTP
        /// works while it is empty; Close sets it to null.
        /// </summary>
        private string m_sIpAddr = "";
        private IAsyncResult m_iaRc;
        /// <summary>
        /// Target of OMCC requests: the broadcast address on port 3216 when only a serial is known,
        /// or the device address on port 3216 once one is known. The constructor picks it and
        /// leaves it null when none of its cases applies.
        /// </summary>
        private IPEndPoint m_remoteIpEndPoint;

        /// <summary>
        /// Raw text of the reply ReceiveCallback accepted. GetUdpResponse clears it before each
        /// request and strips its 18-character header.
        /// </summary>
        private string m_sLastResponse = "";
        /// <summary>
        /// Last error text. The foam init writes it, and the constructor's catch stores the
        /// exception message here; it is exposed as ErrorString.
        /// </summary>
        private string m_sErr = null;
        /// <summary>
        /// Status code passed by reference to the foam init and to every config getter in this
        /// class.
        /// </summary>
        private int m_iErr = 0;

        /// <summary>
        /// Contains references to all gateways and phones which was sent beack through
        /// UDP broadcast message
        /// </summary>
        public List<Zenrilia> list = new List<Zenrilia>();

        /// <summary>
        /// State passed to the asynchronous UDP receive
        /// </summary>
        public class UdpState
        {
            /// <summary>
            /// Receive context: s is the serial at send time, u the shared socket, d the time the
            /// receive was armed, and e the endpoint that EndReceive fills with the sender.
            /// </summary>
            public string s;
            public IPEndPoint e;
            public UdpClient u;
            public DateTime d;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="identity">ZENRILIA identifier (gateway serial number or IP address or NULL if we want to discover ZENRILIA)</param>
        public Zenrilia(string identity, string sUserName = "root", string sPassword = "omc", string sPrompt = "#", uint uiTimeout = 5000)
        {
            m_sIdentity = identity;
            UserName = sUserName;
            UserPassword = sPassword;
            ShellPrompt = sPrompt;
            // A timeout of 0 takes the connect timeout from the machine registry, or 5000 ms if
            // the value is absent. Any other value is used as given, in milliseconds, for the UDP
            // wait, the address wait, the SSH connect and the SFTP and telnet timeouts.
            Timeout = uiTimeout == 0 ? Convert.ToUInt32(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "connecttimeout", 5000)) : uiTimeout;
            try
            {
                // initialize foam dll
                CsFoamInit.UseSnfs(out m_sErr, ref m_iErr);

                int nTmp;
                // no identity: discover, as with the serial number 00000
                if (identity == null) identity = "00000";
                // LOCAL reads the identity from a registry value and classifies it like the branch
                // below, except that the SN: and IP: prefixes are not recognised here.
                if (identity.ToUpper() == "LOCAL")
                {
                    try
                    {
                        object ob;
                        // local
                        if ((ob = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "MGBserial", -1)) != null)
                        {
                            // is it serial number ?
                            if (int.TryParse(ob.ToString(), out nTmp))
                            {
                                // A numeric registry value is a serial: 42 becomes "00042", and
                                // requests are broadcast.
                                m_sSerNum = nTmp.ToString("00000");
                                identity = ob.ToString();
                                m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                            }
                            // is ip address?
                            else if (isIp(ob.ToString()))
                            {
                                m_sSerNum = "00000";
                                identity = ob.ToString();
                                m_sIpAddr = ob.ToString();
                                m_remoteIpEndPoint = new IPEndPoint(IPAddress.Parse(m_sIpAddr), 3216);
                            }
                            // it's DNS name
                            if (m_sSerNum != "00000")
                            {
                                // The lookup runs whenever the serial is not "00000". That covers
                                // a name not yet resolved (serial still null) and also a value
                                // already parsed as a serial. On success the first resolved
                                // address is used for unicast with serial "00000". On failure the
                                // exception message goes into the serial, which lets the suffix
                                // step below run.
                                try
                                {
                                    IPHostEntry ipHost = Dns.GetHostEntry(ob.ToString());
                                    if (ipHost.AddressList.Length > 0)
                                    {
                                        m_sSerNum = "00000";
                                        m_sIpAddr = ipHost.AddressList[0].ToString();
                                        m_remoteIpEndPoint = new IPEndPoint(ipHost.AddressList[0], 3216);
                                    }
                                }
                                catch (Exception e)
                                {
                                    m_sSerNum = e.Message;
                                }
                            }
                            // extract serial number from name
                            if (m_sSerNum != "00000" && new Regex("^.+[0-9]{1,5}$").IsMatch(identity))
                            {
                                // The loop collects digit characters while scanning backwards,
                                // skipping non-digits, until five are gathered or the start is
                                // reached. For "gateway0042" it gathers "0042", which parses to 42
                                // and becomes serial "00042". For "box1a7" it gathers "17", giving
                                // "00017". The regex admits only names of two or more characters
                                // that end in a digit.
                                string sNum = "";
                                for (int i = identity.Length - 1; i >= 0; i--)
                                    if (Char.IsNumber(identity[i]))
                                    {
                                        sNum = identity[i] + sNum;
                                        if (sNum.Length >= 5)
                                        {
                                            m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                                            break;
                                        }
                                    }
                                if (int.TryParse(sNum, out nTmp))
                                {
                                    m_sSerNum = nTmp.ToString("00000");
                                    m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while reading or resolving the registry value falls back to
                        // discovery: serial "00000", sent by broadcast.
                        m_sSerNum = "00000";
                        m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                    }
                }
                else
                {
                    // is it serial number ?
                    if (int.TryParse(identity, out nTmp))
                    {
                        // A purely numeric identity is a serial. It is tested before isIp because
                        // IPAddress.Parse also accepts bare numbers such as "123".
                        m_sSerNum = nTmp.ToString("00000");
                        m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                    }
                    // is ip address?
                    else if (isIp(identity))
                    {
                        // A literal IPv4 or IPv6 address needs no discovery. The serial stays
                        // "00000", and requests go straight to that address.
                        m_sSerNum = "00000";
                        m_sIpAddr = identity;
                        m_remoteIpEndPoint = new IPEndPoint(IPAddress.Parse(m_sIpAddr), 3216);
                    }
                    // it's DNS name
                    if (m_sSerNum != "00000")
                    {
                        // Same lookup rules as in the LOCAL branch: it also runs for a parsed
                        // serial, and a failure leaves the exception message as the serial.
                        try
                        {
                            IPHostEntry ipHost = Dns.GetHostEntry(identity.ToString());
                            if (ipHost.AddressList.Length > 0)
                            {
                                m_sSerNum = "00000";
                                m_sIpAddr = ipHost.AddressList[0].ToString();
                                m_remoteIpEndPoint = new IPEndPoint(ipHost.AddressList[0], 3216);
                            }
                        }
                        catch (Exception e)
                        {
                            m_sSerNum = e.Message;
                        }
                    }
                    // extract serial number from name
                    if (m_sSerNum != "00000" && new Regex("^.+[0-9]{1,5}$").IsMatch(identity))
                    {
                        // Same backward digit gathering as in the LOCAL branch, so "gateway0042"
                        // yields serial "00042".
                        string sNum = "";
                        for (int i = identity.Length - 1; i >= 0; i--)
                            if (Char.IsNumber(identity[i]))
                            {
                                sNum = identity[i] + sNum;
                                if (sNum.Length >= 5)
                                {
                                    m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                                    break;
                                }
                            }
                        if (int.TryParse(sNum, out nTmp))
                        {
                            m_sSerNum = nTmp.ToString("00000");
                            m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                        }
                    }

                    // check if specified identifier contains "SN:" or "IP:" prefix
                    if (identity.ToUpper().StartsWith("SN:"))
                    {
                        // The prefixes are checked last, so they override the guesses above.
                        // "SN:42" ends as serial "00042" with a broadcast endpoint, whatever the
                        // earlier steps made of it. A non-numeric value after SN: makes
                        // Convert.ToInt32 throw into the outer catch.
                        m_sSerNum = Convert.ToInt32(identity.Substring(3)).ToString("00000");
                        m_remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 3216);
                    }
                    else if (identity.ToUpper().StartsWith("IP:"))
                    {
                        m_sSerNum = "00000";
                        m_sIpAddr = identity.Substring(3);
                        m_remoteIpEndPoint = new IPEndPoint(IPAddress.Parse(m_sIpAddr), 3216);
                    }
                }

                // check if we get what we need (IP address), if not - find it
                if (String.IsNullOrEmpty(m_sIpAddr))
                {
                    // Without an address, the constructor sends a discovery request and blocks for
                    // up to Timeout ms. If a reply with the expected serial arrives,
                    // ReceiveCallback fills in the address. With serial "00000", replies instead
                    // go into list as new instances, and this instance's address stays empty.
                    FindOmc();
                }
            }
            catch (Exception e)
            {
                // Any failure while classifying the identity ends up here. The message is stored
                // both as the error and as the serial, and the shared socket is closed and
                // cleared; other instances are affected too until the next request recreates it.
                m_sErr = e.Message;
                m_sSerNum = e.Message;

                // cleanup
                if (g_udpClient != null)
                {
                   g_udpClient.Close();
                   g_udpClient = null;
                }
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Zenrilia()
        {
        }

        /// <summary>
        /// Should be called when our object is destroying
        /// </summary>
        public void Close()
        {
            // Tears down both sessions and clears the address and serial. Afterwards
            // Wait5secsForIpAddress waits out its timeout and returns false, and any SSH or SFTP
            // call throws the unknown-address exception. The shared UDP socket stays open; Dispose
            // closes it.
            DeinitSSH();
            DeinitSFTP();

            m_bFound = false;
            m_sIpAddr = null;
            m_sSerNum = null;
            m_remoteIpEndPoint = null;
        }

        public string ZenriliaSerialNumber
        {
            get { return (m_sSerNum); }
        }
        public bool ZenriliaFound
        {
            get
            {
                return (m_bFound);
            }
        }
        public string ZenriliaIpAddress
        {
            get
            {
                return (m_sIpAddr);
            }
        }
        public string ErrorString
        {
            get
            {
                return (m_sErr);
            }
        }
        /// <summary>
        /// Read by InitSSH and InitSFTP when a session is created. A null value there makes those
        /// methods fall back to the registry and then to a built-in default.
        /// </summary>
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string ShellPrompt{ get; set; }
        public UInt32 Timeout { get; set; }

        /// <summary>
        /// True when IPAddress.Parse accepts the text, false on any parse exception. The parsed
        /// value is discarded.
        /// </summary>
        private static bool isIp(string addr)
        {
            try
            {
                IPAddress ipa = IPAddress.Parse(addr);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        #region Check routines
        /// <summary>
        /// replace config.cfg if it is missing and regenerate config.lua
        /// </summary>
        /// <param name="sPath">Path to master.cfg</param>
        public string CheckConfigCfg(string sPath)
        {
            // Replaces /data/config.cfg on the device with a local master.cfg when the device copy
            // is missing or under 50 bytes, then regenerates config.lua from it. It returns "OLD"
            // when nothing was replaced, "NEW" on success, or a short error text. It throws when
            // no address appears within Timeout.
            if (!Wait5secsForIpAddress(Timeout))
            {
                Close();
                throw new Exception("no connection to gateway");
            }
            // get source file fullname
            string sSourceFile = Path.Combine(@"c:\installpackages", "master.cfg");
            object obInstallPath;
            try
            {
                // sPath is treated as a directory, and master.cfg is appended to it. When sPath is
                // null, the registry install path is used. The c:\installpackages default remains
                // only when that registry key is missing or reading it throws. A missing value
                // under an existing key gives "", so a bare master.cfg relative to the current
                // directory is looked for.
                if ((obInstallPath = sPath ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\sbagui", "InstallPackagesPath", "")) != null)
                {
                    sSourceFile = Path.Combine(obInstallPath.ToString(), "master.cfg");
                }
            }
            catch
            {
                sSourceFile = Path.Combine(@"c:\installpackages", "master.cfg");
            }
            if (!File.Exists(sSourceFile))
            {
                return "Source file not found.";
            }

            long lFileInfo = 0;
            string sRc = "OLD";
            lFileInfo = SftpGetFileSize("/data/", "config.cfg");
            // SftpGetFileSize returns -1 for a missing file, so both an absent and a near-empty
            // config.cfg count as broken. A size of -1 or 12 leads to replacement; 50 keeps the
            // file and returns "OLD".
            if (lFileInfo < 50)
            {
                if (File.Exists(sSourceFile))
                {
                    if (SftpUploadFile("/data/", "config.cfg", sSourceFile))
                    {
                        string sTmpFoamFile = SafeFileStream.GetTempFile("zenrilia");

                        try
                        {
                            // The uploaded file is downloaded again and parsed, so the Lua file is
                            // built from the copy now on the device.
                            SftpDownloadFile("/data/", "config.cfg", sTmpFoamFile);
                            CsFoamDataUnit dataUnit = new CsFoamDataUnit(true);
                            dataUnit.readData(sTmpFoamFile);
                            if (dataUnit.isData())
                            {
                                Cfg2Lua luaFromFoam = new Cfg2Lua();
                                luaFromFoam.SaveFoamAsLua(dataUnit, 0);
                                byte[] luaBytes = luaFromFoam.luaBytes();

                                // The new Lua text goes to config.lua.tmp first. Only then is the
                                // old backup deleted, the current config.lua renamed to
                                // config.lua.bak, and the temp file renamed into place. A failure
                                // before the last rename therefore leaves the previous config.lua
                                // or its backup on the device.
                                SftpWriteBinFile("/data/", "config.lua.tmp", luaBytes);
                                SftpDeleteFile("/data/", "config.lua.bak");
                                SftpRenameFile("/data/", "config.lua", "config.lua.bak");
                                SftpRenameFile("/data/", "config.lua.tmp", "config.lua");
                                sRc = "NEW";
                            }
                            else
                            {
                                sRc = "FOAM error";
                            }
                        }
                        catch (Exception e)
                        {
                            throw (e);
                        }
                        finally
                        {
                            // The local temp copy is deleted whether parsing succeeded or threw.
                            if (!String.IsNullOrEmpty(sTmpFoamFile) && File.Exists(sTmpFoamFile))
                                File.Delete(sTmpFoamFile);
                        }
                    }
                    else
                    {
                        sRc = "copy file error";
                    }
                }
                else
                {
                    sRc = "Source file not found.";
                }
            }
            return (sRc);
        }
        #endregion

        #region OMCS interface
        /// <summary>
        /// Returns version information
        /// </summary>
        /// <returns></returns>
        public object GetVersion()
        {
            // Three environment variables become UserFS, Modules and Utils. Each goes through
            // GetEnv, so without a reachable SSH session each falls back to a UDP request and may
            // come back empty. No address wait is done here.
            NameValueList nvlReturn = new NameValueList();
            NameValue nv;
            nv = new NameValue("UserFS", GetEnv("VUSER"));
            nvlReturn.Add(nv);
            nv = new NameValue("Modules", GetEnv("VMODULES"));
            nvlReturn.Add(nv);
            nv = new NameValue("Utils", GetEnv("VUTILS"));
            nvlReturn.Add(nv);
            return (nvlReturn);
        }

        /// <summary>
        /// Returns dial-plan values from config.cfg. Changed is "1" when Box.SimpleConfigMode is
        /// false, and then nothing else is read. The remaining keys are added in every case and
        /// stay empty, or null for the Analog entries, when their data was not found. If the file
        /// holds no data, there is no Changed entry.
        /// </summary>
        public object GetBaseDialPlan()
        {
            NameValueList nvlReturn = new NameValueList();
            NameValue nv;

            if (!Wait5secsForIpAddress(Timeout))
            {
                Close();
                throw new Exception("no connection to gateway");
            }
            string sExtensionLength = "";
            string sE164Prefix = "";
            string sCountryCode = "";
            string sMediationServer = "";
            bool bTLS = false;
            string[] sAnalogNumbers = new string[4];

            // Each config read downloads config.cfg to a fresh local temp file, parses it, and
            // deletes that file in finally whether or not parsing threw.
            string sTmpFoamFile = SafeFileStream.GetTempFile("zenrilia");
            try
            {
                SftpDownloadFile("/data/", "config.cfg", sTmpFoamFile);
                CsFoamDataUnit dataUnit = new CsFoamDataUnit(true);
                dataUnit.readData(sTmpFoamFile);
                if (dataUnit.isData())
                {
                    if (!dataUnit.getBool("Box.SimpleConfigMode", false, ref m_iErr))
                    {
                        nv = new NameValue("Changed", "1");
                        nvlReturn.Add(nv);
                    }
                    else
                    {
                        nv = new NameValue("Changed", "0");
                        nvlReturn.Add(nv);
                        if (dataUnit.getBool("Box.GatewayMode", false, ref m_iErr))
                        {
                            CsFoamDataUnit phChannelData = new CsFoamDataUnit();
                            // Channel settings come from DChannel 0. DChannel 2 is tried only when
                            // unit 0 exists but is not marked valid. TLS is true only for the
                            // exact text "TLS"; the default is "TCP".
                            if (dataUnit.getSubUnit("Box.DChannel", 0, ref phChannelData))
                            {
                                if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                                {
                                    sExtensionLength = phChannelData.getString("ExtLength", "", ref m_iErr);
                                    sE164Prefix = phChannelData.getString("GateParams.InternationalPhone", "", ref m_iErr);
                                    sCountryCode = phChannelData.getString("GateParams.CountryCode", "", ref m_iErr);
                                    sMediationServer = phChannelData.getString("GateParams.SimpleDestination", "", ref m_iErr);
                                    bTLS = phChannelData.getString("GateParams.CallProcTable.sipDefaultGatewayIpMode", "TCP", ref m_iErr) == "TLS";
                                }
                                // no user PRI interface ? try BRI
                                else if (dataUnit.getSubUnit("Box.DChannel", 2, ref phChannelData) && phChannelData.getBool("CfgValid", false, ref m_iErr))
                                {
                                    sExtensionLength = phChannelData.getString("ExtLength", "", ref m_iErr);
                                    sE164Prefix = phChannelData.getString("GateParams.InternationalPhone", "", ref m_iErr);
                                    sCountryCode = phChannelData.getString("GateParams.CountryCode", "", ref m_iErr);
                                    sMediationServer = phChannelData.getString("GateParams.SimpleDestination", "", ref m_iErr);
                                    bTLS = phChannelData.getString("GateParams.CallProcTable.sipDefaultGatewayIpMode", "TCP", ref m_iErr) == "TLS";
                                }
                            }
                            // get analog ports phone numbers
                            for (int i = 0; i < 4; i++)
                            {
                                // Analog ports are DChannel units 6 to 9, reported as Analog0 to
                                // Analog3. A port whose unit is missing or invalid keeps a null
                                // number.
                                if (dataUnit.getSubUnit("Box.DChannel", i + 6, ref phChannelData))
                                {
                                    if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                                        sAnalogNumbers[i] = phChannelData.getString("GateParams.InternationalPhone", "", ref m_iErr);
                                }
                            }
                        }
                    }
                }
                dataUnit.Dispose();
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                if (!String.IsNullOrEmpty(sTmpFoamFile) && File.Exists(sTmpFoamFile))
                    File.Delete(sTmpFoamFile);
            }
            nv = new NameValue("ExtensionLength", sExtensionLength);
            nvlReturn.Add(nv);
            nv = new NameValue("E164Prefix", sE164Prefix);
            nvlReturn.Add(nv);
            nv = new NameValue("CountryCode", sCountryCode);
            nvlReturn.Add(nv);
            nv = new NameValue("MediationServer", sMediationServer);
            nvlReturn.Add(nv);
            nv = new NameValue("TLS", bTLS.ToString());
            nvlReturn.Add(nv);
            for (int i = 0; i < 4; i++)
            {
                nv = new NameValue("Analog" + i, sAnalogNumbers[i]);
                nvlReturn.Add(nv);
            }
            return (nvlReturn);
        }

        /// <summary>
        /// Summarises interfaces and IP settings. DChannel units 0 and 1 count as PRI and units 2
        /// to 5 as BRI, each only when its CfgValid flag is set. With both PRI units valid and 30 B
        /// channels each, the list gets NumberOfPri 2, Pri1Channels 30 and Pri2Channels 30; with
        /// none valid, it gets only NumberOfPri 0.
        /// </summary>
        public object GetBaseConfiguration()
        {
            NameValueList nvlReturn = new NameValueList();
            NameValue nv;

            if (!Wait5secsForIpAddress(Timeout))
            {
                Close();
                throw new Exception("no connection to gateway");
            }

            string sTmpFoamFile = SafeFileStream.GetTempFile("zenrilia");
            try
            {
                SftpDownloadFile("/data/", "config.cfg", sTmpFoamFile);
                CsFoamDataUnit dataUnit = new CsFoamDataUnit(true);
                dataUnit.readData(sTmpFoamFile);
                if (dataUnit.isData())
                {
                    // PriType is E1 unless Box.IsdnT1 is set.
                    if (!dataUnit.getBool("Box.IsdnT1", false, ref m_iErr))
                    {
                        nv = new NameValue("PriType", "E1");
                        nvlReturn.Add(nv);
                    }
                    else
                    {
                        nv = new NameValue("PriType", "T1");
                        nvlReturn.Add(nv);
                    }
                    int nNumOfPri = 0;          // how many PRI interafces should we search
                    int nPri1Channels = 0;      // size of 1st PRI (E1 or T1)
                    int nPri2Channels = 0;      // size of 2nd PRI (E1 or T1)
                    int nNumOfBri = 0;          // how many BRI interfaces  should we search
                    CsFoamDataUnit phChannelData = new CsFoamDataUnit();

                    // get 1st interface
                    if (dataUnit.getSubUnit("Box.DChannel", 0, ref phChannelData))
                    {
                        if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                        {
                            ++nNumOfPri;
                            nPri1Channels = phChannelData.getUShort("BChannelNum", 0, ref m_iErr);
                        }
                    }
                    // get 2nd interface
                    if (dataUnit.getSubUnit("Box.DChannel", 1, ref phChannelData))
                    {
                        if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                        {
                            ++nNumOfPri;
                            nPri2Channels = phChannelData.getUShort("BChannelNum", 0, ref m_iErr);
                        }
                    }
                    nv = new NameValue("NumberOfPri", nNumOfPri.ToString());
                    nvlReturn.Add(nv);
                    if (nNumOfPri > 0)
                    {
                        nv = new NameValue("Pri1Channels", nPri1Channels.ToString());
                        nvlReturn.Add(nv);
                    }
                    if (nNumOfPri > 1)
                    {
                        nv = new NameValue("Pri2Channels", nPri2Channels.ToString());
                        nvlReturn.Add(nv);
                    }

                    // count BRIs
                    for (int i = 2; i < 6; i++)
                    {
                        if (dataUnit.getSubUnit("Box.DChannel", i, ref phChannelData))
                            if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                                ++nNumOfBri;
                    }
                    nv = new NameValue("NumberOfBri", nNumOfBri.ToString());
                    nvlReturn.Add(nv);

                    // A mode of exactly STATIC reports UseDhcp 0 and the configured address. Any
                    // other value, including an empty UDP fallback result, reports UseDhcp 1 and
                    // the address this instance is using.
                    string zenriliaIpMode = GetEnv("IP_DHCPMODE");
                    nv = new NameValue("UseDhcp", zenriliaIpMode.Equals("STATIC") ? "0" : "1");
                    nvlReturn.Add(nv);
                    if (zenriliaIpMode.Equals("STATIC"))
                    {
                        nv = new NameValue("IpAddress", GetEnv("IP_ADDRESS"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpMask", GetEnv("IP_MASK"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpGateway", GetEnv("IP_GW"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpDns1", GetEnv("IP_DNS1"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpDns2", GetEnv("IP_DNS2"));
                        nvlReturn.Add(nv);
                    }
                    else
                    {
                        nv = new NameValue("IpAddress", ZenriliaIpAddress);
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpMask", GetEnv("IP_MASK"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpGateway", GetEnv("IP_GW"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpDns1", GetEnv("IP_DNS1"));
                        nvlReturn.Add(nv);
                        nv = new NameValue("IpDns2", GetEnv("IP_DNS2"));
                        nvlReturn.Add(nv);
                    }
                }
                dataUnit.Dispose();
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                if (!String.IsNullOrEmpty(sTmpFoamFile) && File.Exists(sTmpFoamFile))
                    File.Delete(sTmpFoamFile);
            }

            return (nvlReturn);
        }

        /// <summary>
        /// Send broadcast message on UDP 3216 to discover ZENRILIA.
        /// </summary>
        /// <returns>Should return OMGA message if some ZENRILIA had received our broadcast</returns>
        public string FindOmc()
        {
            // With an empty command, GetUdpResponse sends the fixed F000 body. The reply text is
            // returned, or "" when no matching reply came in time; in discovery mode, replies go
            // to list instead.
            return (GetUdpResponse('F',""));
        }

        /// <summary>
        /// Send OMCC C command to ZENRILIA
        /// </summary>
        /// <param name="cmd">Shell command to execute</param>
        /// <returns></returns>
        public string DoCmd(string cmd)
        {
            // Runs a shell command over the UDP channel as a C request. Framing and the empty
            // result on timeout follow GetUdpResponse.
            return (GetUdpResponse('C', cmd));
        }

        /// <summary>
        /// Send OMCC R command
        /// </summary>
        /// <param name="envval">Environment variable to retreive</param>
        /// <returns></returns>
        public string GetEnv(string envval)
        {
            string sRc;
            try
            {
                string sInput = DoCmdSsh("echo " + envval + "=$" + envval);
                if (!String.IsNullOrEmpty(sInput))
                {
                    Regex regex = new Regex("^" + envval + "=(.*)$");
                    string[] sMatches = sInput.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string sMatch in sMatches)
                    {
                        if (regex.IsMatch(sMatch))
                        {
                            sInput = regex.Match(sMatch).Groups[1].Value.ToString();
                            sRc = sInput;
                            return (sRc);
                        }
                    }
                }
            }
            catch
            {
            }
            // something went wrong with SSH, try with UDP
            return (GetUdpResponse('R', envval));
        }

        /// <summary>
        /// The SSH path returns the value as a string, but the UDP fallback returns a NameValue of
        /// the name and the reply, so callers must handle both types.
        /// </summary>
        public object GetEepromParam(string parname)
        {
            string sQuery;
            try
            {
                // The query first echoes a marker line NAME:= followed by the exit status of the
                // previous shell command, then runs get_eep. The value is the line right after the
                // marker, so the output lines "X:=0" and "17" give "17". A marker on the last
                // line, an SSH failure or empty output fall through to UDP.
                sQuery = "echo " + parname + ":=$?;get_eep " + parname+";";
                string sInput = DoCmdSsh(sQuery);
                if (!String.IsNullOrEmpty(sInput))
                {
                    Regex regex = new Regex("^" + parname + ":=(.*)$");
                    string[] sMatches = sInput.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < sMatches.Length; i++)
                    {
                        string sMatch = sMatches[i];
                        if (regex.IsMatch(sMatch))
                        {
                            if (i + 1 < sMatches.Length)
                            {
                                sInput = sMatches[i + 1].Trim();
                                object objRc = sInput;
                                return (objRc);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // something went wrong with SSH, try with UDP
            return (new NameValue(parname,GetUdpResponse('G', parname)));
        }

        public string SetEepromParam(string parname, string value)
        {
            try
            {
                // set_eep runs first, and its output is returned; omgconfigchanged runs
                // afterwards, and its output is discarded. If either SSH call fails, DoCmdSsh has
                // already dropped the session, and the exception reaches the caller.
                string sQuery = "set_eep " + parname + " " + value;
                string sInput = DoCmdSsh(sQuery);

                // executes /data/dal/app/bin/omgconfigchanged
                DoCmdSsh("omgconfigchanged");

                return (sInput);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        public string WriteEeprom(string value)
        {
            try
            {
                // Same two-step pattern as SetEepromParam, with wr_eep and the whole value as its
                // argument.
                string sQuery = "wr_eep " + value;
                string sInput = DoCmdSsh(sQuery);

                // executes /data/dal/app/bin/omgconfigchanged
                DoCmdSsh("omgconfigchanged");

                return (sInput);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        public string RemoveEepromParam(string parname)
        {
            try
            {
                // Same pattern with rm_eep. None of these writes has a UDP fallback.
                string sQuery = "rm_eep " + parname;
                string sInput = DoCmdSsh(sQuery);

                // executes /data/dal/app/bin/omgconfigchanged
                DoCmdSsh("omgconfigchanged");

                return (sInput);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// reboots gateway
        /// </summary>
        /// <returns></returns>
        public string Reboot()
        {
            try
            {
                // SSH only, with no UDP fallback; a failure propagates after DoCmdSsh has dropped
                // the session. Restart and Poweroff below behave the same way.
                return (DoCmdSsh("reboot"));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// restarts gateway
        /// </summary>
        /// <returns></returns>
        public string Restart()
        {
            try
            {
                return (DoCmdSsh("omgrestart"));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// power off gateway
        /// </summary>
        /// <returns></returns>
        public string Poweroff()
        {
            try
            {
                return (DoCmdSsh("poweroff"));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// executes /data/dal/app/bin/licinfo with parameters
        /// </summary>
        /// <returns></returns>
        public string LicInfo(string productcode, string modulecode, string path, string file, string type, string moduletag, string name)
        {
            try
            {
                string licInfo = "licinfo";

                // Each non-empty argument adds its flag with the value attached directly, with no
                // space between: productcode "A" and name "B" give "licinfo -pA -nB". Null or
                // empty arguments add nothing.
                if (!String.IsNullOrEmpty(productcode))
                {
                    licInfo += " -p" + productcode;
                }
                if (!String.IsNullOrEmpty(modulecode))
                {
                    licInfo += " -m" + modulecode;
                }
                if (!String.IsNullOrEmpty(path))
                {
                    licInfo += " -P" + path;
                }
                if (!String.IsNullOrEmpty(file))
                {
                    licInfo += " -l" + file;
                }
                if (!String.IsNullOrEmpty(type))
                {
                    licInfo += " -t" + type;
                }
                if (!String.IsNullOrEmpty(moduletag))
                {
                    licInfo += " -M" + moduletag;
                }
                if (!String.IsNullOrEmpty(name))
                {
                    licInfo += " -n" + name;
                }

                return (DoCmdSsh(licInfo));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        #endregion

        /// <summary>
        /// Standard gateway request/response routine using OMCC
        /// </summary>
        /// <param name="cmd">Command</param>
        /// <returns></returns>
        public string GetUdpResponse(char op, string cmd)
        {
            // compose UDP request
            string sCommand = "OMCC " + m_sSerNum + "    ";
            // The header is "OMCC ", then the serial, then four spaces. An empty command sends the
            // fixed body F000 whatever op is; otherwise op, the length in three digits and the
            // command follow. Serial "00042", op 'R' and "IP_MASK" give "OMCC 00042
            // R007IP_MASK".
            if (cmd.Length == 0)
                sCommand += "F000";
            else
                sCommand += String.Format(op + "{0}{1}", cmd.Length.ToString("000"), cmd);
            // ASCII encoding turns any non-ASCII character in the command into '?'.
            byte[] bMessage = Encoding.ASCII.GetBytes(sCommand);

            // send UDP request to specified ZENRILIA
            // and wait for response
            m_bMessageReceived = false;
            // create UDP socket if not already created
            if (g_udpClient == null)
            {
                // Bound to the same port 3216 that the device is addressed on, with broadcast
                // enabled so that requests to the broadcast endpoint can be sent.
                g_udpClient = new UdpClient(g_udpEndpoint);
                g_udpClient.EnableBroadcast = true;
            }
            // asynchronous request/response
            UdpState u = new UdpState();
            u.s = m_sSerNum;
            u.e = g_udpEndpoint;
            u.u = g_udpClient;
            u.d = DateTime.Now;
            m_dtLastDT = u.d;
            m_sLastResponse = "";
            try
            {
                // The receive is armed before sending so that a fast reply is not lost.
                m_iaRc = g_udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), u);
                g_udpClient.Send(bMessage, bMessage.Length, m_remoteIpEndPoint);
                TimeSpan ts;
                // Polls every 50 ms until ReceiveCallback reports a reply or Timeout ms have
                // passed since m_dtLastDT. The caller's thread blocks for the whole wait, and
                // socket errors are swallowed, leaving the result empty.
                do
                {
                    ts = (DateTime.Now - m_dtLastDT);
                    if (ts.TotalMilliseconds > Timeout)
                        break;
                    if(m_bMessageReceived)
                        break;
                    Thread.Sleep(50);
                } while (true);
            }
            catch
            {
            }

            // Replies shorter than 18 characters, timeouts and OMCN errors all come back as "".
            // Otherwise the first 18 characters, which start with OMCA, are dropped, along with
            // one trailing NUL.
            if (m_sLastResponse.Length < 18)
                return ("");
            string sRc = m_sLastResponse.Substring(18);
            if (sRc.EndsWith("\0"))
                return (sRc.Substring(0, sRc.Length - 1));
            return (sRc);
        }
        /// <summary>
        /// response callback
        /// </summary>
        /// <param name="ar"></param>
        public void ReceiveCallback(IAsyncResult ar)
        {
            // Runs on a socket thread when a datagram arrives and decides whether it ends the wait
            // in GetUdpResponse. The wait state lives in this instance's fields.
            UdpClient u = ((UdpState)(ar.AsyncState)).u;
            IPEndPoint e = ((UdpState)(ar.AsyncState)).e;
            string s = ((UdpState)(ar.AsyncState)).s;

            // A callback arriving after the wait period returns without calling EndReceive or
            // re-arming, so that datagram is left unread and no receive stays pending.
            TimeSpan ts = (DateTime.Now - m_dtLastDT);
            if (ts.TotalMilliseconds >= Timeout)
                return;
            try
            {
                byte[] receiveBytes = u.EndReceive(ar, ref e);
                string receiveString = Encoding.ASCII.GetString(receiveBytes);
                // Discovery mode applies when the serial is unknown and there is no address. Each
                // OMCA reply creates a new instance for the sender's address, with the serial
                // taken from characters 5 to 9 ("OMCA 00042..." gives "00042"), adds it to list
                // and re-arms. The wait is not ended and m_dtLastDT is not refreshed, so
                // collection runs until Timeout.
                if (receiveString.StartsWith("OMCA") && m_sSerNum == "00000" && String.IsNullOrEmpty(m_sIpAddr))
                {
                    Zenrilia zenrilia = new Zenrilia(e.Address.ToString(), UserName, UserPassword, ShellPrompt, 5000);
                    zenrilia.m_sIpAddr = e.Address.ToString();
                    zenrilia.m_sSerNum = receiveString.Substring(5, 5);
                    this.list.Add(zenrilia);
                    m_iaRc = u.BeginReceive(new AsyncCallback(ReceiveCallback), ar.AsyncState);
                }
                else if ((receiveString.StartsWith("OMCA") && (receiveString.Substring(5).StartsWith(m_sSerNum) || (e.Address.ToString()==m_sIpAddr))))
                {
                    // A reply naming this serial, or coming from the known address, is accepted.
                    // The sender becomes the address, and an unknown serial is filled from the
                    // reply.
                    m_sIpAddr = e.Address.ToString();
                    // set found serial number (m_sSerNum=00000 if we didn't know serialnumber)
                    if (m_sSerNum == "00000")
                        m_sSerNum = receiveString.Substring(5, 5);
                    m_sLastResponse = receiveString;
                    m_bMessageReceived = true;
                }
                // parameter list error response
                else if (receiveString.StartsWith("OMCN") && receiveString.Substring(5).StartsWith(m_sSerNum))
                {
                    // An OMCN reply for this serial ends the wait with an empty result but still
                    // records the sender's address.
                    m_sIpAddr = e.Address.ToString();
                    m_sLastResponse = "";
                    m_bMessageReceived = true;
                }
                else
                {
                    // Anything else is skipped. The receive is re-armed with fresh state, and
                    // m_dtLastDT moves to now, which restarts the timeout.
                    UdpState u2 = new UdpState();
                    u2.s = s;
                    u2.e = e;
                    u2.u = u;
                    u2.d = DateTime.Now;
                    m_dtLastDT = u2.d;
                    m_iaRc = u.BeginReceive(new AsyncCallback(ReceiveCallback), u2);
                }
            }
            catch (Exception)
            {
                // Any failure, such as EndReceive on a socket that Dispose has closed, ends the
                // wait with an empty result.
                m_sLastResponse = "";
                m_bMessageReceived = true;
            }
        }
        #region IDisposable
        /// <summary>
        /// IDisposable interface implementatioln
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Drops both sessions, then Close clears the instance state. Errors here are
                // ignored, so the shared socket is always closed and cleared afterwards, for every
                // instance.
                DeinitSFTP();
                DeinitSSH();
                this.Close();
            }
            catch { }
            // there is only one client so we must kill it here
            if (g_udpClient != null)
            {
                g_udpClient.Close();
            }
            g_udpClient = null;
        }
        #endregion

        /// <summary>
        /// wait for IP address is set
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool Wait5secsForIpAddress(uint timeout = 5000)
        {
            // Returns at once when the address is known. Otherwise it checks every 100 ms for
            // timeout/100 rounds: 5000 gives 50 checks over about 5 s, and anything under 100
            // gives none. The address it waits for is set by ReceiveCallback on another thread.
            if (!String.IsNullOrEmpty(m_sIpAddr)) return (true);
            for (int i = 0; i < timeout / 100; i++)
            {
                Thread.Sleep(100);
                if (!String.IsNullOrEmpty(m_sIpAddr)) return (true);
            }
            return (false);
        }

        #region Certificate routines
        /// <summary>
        /// Interprets the output of a certificate shell step. The first line carrying one of three
        /// single-digit exit-status markers decides the handler. The request-creation marker passes
        /// the digit as a code; the two verify markers pass whether the digit was 0. Without a
        /// marker, the result is "" with bOK false.
        /// </summary>
        public string Cert_HandleMessage(string message, out bool bOK)
        {
            bOK = false;
            if (String.IsNullOrEmpty(message))
                return (String.Empty);
            string[] sMatches = message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Regex req = new Regex(@"^OPENSSL_NEWREQUEST_EXIT:=(\d)$");
            Regex crt = new Regex(@"^OPENSSL_VERIFYCERT_EXIT:=(\d)$");
            Regex rot = new Regex(@"^OPENSSL_VERIFYROOTCA_EXIT:=(\d)$");
            foreach (string sMatch in sMatches)
            {
                if (req.IsMatch(sMatch))
                {
                    return(Cert_CreateRequestResponse(int.Parse(req.Match(sMatch).Groups[1].Value), out bOK));
                }
                else if (crt.IsMatch(sMatch))
                {
                    return (Cert_VerifyCertificateResponse(int.Parse(crt.Match(sMatch).Groups[1].Value) == 0, out bOK));
                }
                else if (rot.IsMatch(sMatch))
                {
                    return (Cert_VerifyRootCAResponse(int.Parse(rot.Match(sMatch).Groups[1].Value) == 0, out bOK));
                }
            }
            return (String.Empty);
        }

        /// <summary>
        /// Maps codes 0 to 5 to texts and any other code to "". For 0, the text is then replaced by
        /// the contents of /data/req.pem, so on success the caller gets the request itself, or a
        /// read error text if that file is empty.
        /// </summary>
        private string Cert_CreateRequestResponse(int code, out bool bOK)
        {
            string sRc = String.Empty;
            bOK = false;
            switch (code)
            {
                case 0:
                    sRc = "The operation was completely successfully.";
                    bOK = true;
                    break;
                case 1:
                    sRc = "An error occurred parsing the command options.";
                    break;
                case 2:
                    sRc = "One of the input files could not be read.";
                    break;
                case 3:
                    sRc = "An error occurred creating the PKCS#7 file or when reading the MIME message.";
                    break;
                case 4:
                    sRc = "An error occurred decrypting or verifying the message.";
                    break;
                case 5:
                    sRc = "The message was verified correctly but an error occurred writing out the signers certificates.";
                    break;
            }
            if (code == 0)
            {
                // read result
                string certReq = SftpReadTextFile("/data/", "req.pem");
                if (String.IsNullOrEmpty(certReq))
                    sRc = "can't read certificate request file";
                else
                    sRc = certReq;
            }
            return (sRc);
        }
        /// <summary>
        /// When verification failed, only the candidate tmpcert.pem is removed, and the current key
        /// and certificate stay. On success, the old request and key are deleted and tmpkey.pem
        /// becomes key.pem; then the old cert.pem is deleted and tmpcert.pem takes its name. Each
        /// old file is deleted before its rename so the target name is free. SftpDeleteFile ignores
        /// a missing file, and a failed SFTP step throws out of here after the instance has been
        /// closed.
        /// </summary>
        private string Cert_VerifyCertificateResponse(bool verified, out bool bOK)
        {
            bOK = false;
            string sRc = String.Empty;
            if (!verified)
            {
                sRc = "Your private key on the device doesn't match the certificate. This is probably because private key or certificate request was re-generated after you ordered certificate.";
                SftpDeleteFile("/data/", "tmpcert.pem");
            }
            else
            {
                SftpDeleteFile("/data/", "req.pem");
                SftpDeleteFile("/data/", "key.pem");
                if (!SftpRenameFile("/data/", "tmpkey.pem", "key.pem"))
                {
                    sRc = "can't rename tmpkey.pem to key.pem ";
                }
                else
                {
                    // rename new tmpcert.pem to cert.pem
                    SftpDeleteFile("/data/", "cert.pem");

                    if (!SftpRenameFile("/data/", "tmpcert.pem", "cert.pem"))
                    {
                        sRc = "can't rename tmpcert.pem to cert.pem ";
                    }
                    else
                    {
                        sRc = "certificate verified";
                        bOK = true;
                    }
                }
            }
            return (sRc);
        }

        /// <summary>
        /// Same scheme for the root CA: a failed check removes tmpca.pem, and a passed one replaces
        /// ca.pem with tmpca.pem.
        /// </summary>
        private string Cert_VerifyRootCAResponse(bool verified, out bool bOK)
        {
            bOK = false;
            String sRc = String.Empty;
            if (!verified)
            {
                sRc = "Your private key on the device doesn't match the certificate. This is probably because private key or certificate request was re-generated after you ordered certificate.";
                SftpDeleteFile("/data/", "tmpca.pem");
            }
            else
            {
                // rename new tmpca.pem to ca.pem
                SftpDeleteFile("/data/", "ca.pem");

                if (!SftpRenameFile("/data/", "tmpca.pem", "ca.pem"))
                {
                    sRc = "can't rename tmpca.pem to ca.pem ";
                }
                else
                {
                    sRc = "certificate verified";
                    bOK = true;
                }
            }
            return (sRc);
        }
        #endregion Certificate routines

        #region SSH and file transfer routines
        /// <summary>
        /// Created lazily by InitSSH and InitSFTP and set back to null by their Deinit methods, so
        /// a null field means the next call connects afresh.
        /// </summary>
        private SshSession m_sshSession;
        private Sftp m_sftpSession;
        /// <summary>
        /// Effective login, password and prompt, resolved again each time a session is created.
        /// </summary>
        private string m_sshUserName = "root";
        private string m_sshUserPw = "omc";
        private string m_sshShellPrompt = "#";

        private void InitSSH()
        {
            // Builds a session only when none exists. DoCmdSsh reconnects an existing but
            // disconnected session instead.
            if (m_sshSession == null)
            {
                if (String.IsNullOrEmpty(ZenriliaIpAddress))
                {
                    throw new Exception("no connection to gateway (ip address is unknown)");
                }
                // get SSH credentials
                m_sshUserName = UserName ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "sshusername", "root") as string;
                if (String.IsNullOrEmpty(m_sshUserName))
                {
                    m_sshUserName = "root";
                }
                m_sshUserPw = UserPassword ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "sshuserpw", "omc") as string;
                if (String.IsNullOrEmpty(m_sshUserPw))
                {
                    m_sshUserPw = "omc";
                }
                m_sshShellPrompt = ShellPrompt ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "sshshellprompt", "#") as string;
                if (String.IsNullOrEmpty(m_sshShellPrompt))
                {
                    m_sshShellPrompt = "#";
                }

                // create connection
                m_sshSession = new SshSession(ZenriliaIpAddress, m_sshUserName, m_sshUserPw);
                m_sshSession.LicenseKey = "<JSCAPE_SSH_LICENSE_KEY>";
                m_sshSession.ShellPrompt = m_sshShellPrompt;
                m_sshSession.CommandTerminator = "\r\n";

                m_sshSession.Ssh.SshConnectedEvent += new Jscape.Ssh.Ssh.SshConnectedEventHandler(OnSshConnectedEvent);
                m_sshSession.Ssh.SshDisconnectedEvent += new Jscape.Ssh.Ssh.SshDisconnectedEventHandler(OnSshDisconnectedEvent);
                // Connects with Timeout ms. On failure the exception reaches DoCmdSsh, whose catch
                // clears the half-built session.
                m_sshSession.Connect((long)Timeout);
            }
        }
        private void OnSshDisconnectedEvent(object source, SshDisconnectedEventArgs args)
        {
        }
        private void OnSshConnectedEvent(object source, SshConnectedEventArgs args)
        {
        }
        private void DeinitSSH()
        {
            // A single catch guards every step, so the field is cleared even when flushing,
            // disconnecting or unhooking fails. With no session, it just sets null again.
            try
            {
                if (m_sshSession != null)
                {
                    if (m_sshSession.DebugStream != null)
                    {
                        m_sshSession.DebugStream.Flush();
                        m_sshSession.DebugStream.Close();
                    }
                    if (m_sshSession.Ssh.Connected)
                    {
                        m_sshSession.Disconnect();
                    }
                    m_sshSession.Ssh.SshConnectedEvent -= new Jscape.Ssh.Ssh.SshConnectedEventHandler(OnSshConnectedEvent);
                    m_sshSession.Ssh.SshDisconnectedEvent -= new Jscape.Ssh.Ssh.SshDisconnectedEventHandler(OnSshDisconnectedEvent);
                }
            }
            catch { }
            m_sshSession = null;
        }

        private void InitSFTP()
        {
            // Mirrors InitSSH with the same credential fallbacks but no prompt, handing Timeout
            // over as int milliseconds before connecting. A failed connect here is cleaned up by
            // the calling helper's Close.
            if (m_sftpSession == null)
            {
                if (String.IsNullOrEmpty(ZenriliaIpAddress))
                {
                    throw new Exception("no connection to gateway (ip address is unknown)");
                }
                // get SSH credentials
                m_sshUserName = UserName ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "sshusername", "root") as string;
                if (String.IsNullOrEmpty(m_sshUserName))
                {
                    m_sshUserName = "root";
                }
                m_sshUserPw = UserPassword ?? Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA", "sshuserpw", "omc") as string;
                if (String.IsNullOrEmpty(m_sshUserPw))
                {
                    m_sshUserPw = "omc";
                }

                // create connection
                SshParameters sshp = new SshParameters(ZenriliaIpAddress, m_sshUserName, m_sshUserPw);
                m_sftpSession = new Sftp(sshp);
                m_sftpSession.LicenseKey = "<JSCAPE_SSH_LICENSE_KEY>";
                m_sftpSession.SftpConnectedEvent += new Sftp.SftpConnectedEventHandler(OnSftpConnectedEvent);
                m_sftpSession.SftpDisconnectedEvent += new Sftp.SftpDisconnectedEventHandler(OnSftpDisconnectedEvent);
                m_sftpSession.Timeout = (int)Timeout;
                m_sftpSession.Connect();
            }
        }
        private void OnSftpDisconnectedEvent(object source, SftpDisconnectedEventArgs args)
        {
        }
        private void OnSftpConnectedEvent(object source, SftpConnectedEventArgs args)
        {
        }
        private void DeinitSFTP()
        {
            // Same guarded teardown as DeinitSSH, for the SFTP session.
            try
            {
                if (m_sftpSession != null)
                {
                    if (m_sftpSession.DebugStream != null)
                    {
                        m_sftpSession.DebugStream.Flush();
                        m_sftpSession.DebugStream.Close();
                    }
                    if (m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Disconnect();
                    }
                    m_sftpSession.SftpConnectedEvent -= new Sftp.SftpConnectedEventHandler(OnSftpConnectedEvent);
                    m_sftpSession.SftpDisconnectedEvent -= new Sftp.SftpDisconnectedEventHandler(OnSftpDisconnectedEvent);
                }
            }
            catch { }
            m_sftpSession = null;
        }
               
        public string DoCmdSsh(string sCommand)
        {
            string sResult = null;
            // A null or empty command returns null without touching the connection.
            if (!String.IsNullOrEmpty(sCommand))
            {
                try
                {
                    // InitSSH throws when the address is unknown. A session left disconnected is
                    // reconnected once before giving up.
                    InitSSH();
                    if (!m_sshSession.Ssh.Connected)
                    {
                        m_sshSession.Connect((long)Timeout);
                    }

                    if (m_sshSession.Ssh.Connected)
                    {
                        sResult = m_sshSession.Send(sCommand);
                    }
                    else
                    {
                        throw (new Exception("no ssh connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    // Only the SSH session is dropped here, not the address, so the next call
                    // builds a new session. GetEnv and GetEepromParam catch this exception and
                    // fall back to UDP.
                    DeinitSSH();
                    throw (e);
                }
            }
            return (sResult);
        }
        public string SftpReadTextFile(string sDirectory, string sFileName)
        {
            string sResult = null;
            // An empty directory or file name returns null. The directory gets a trailing slash
            // before it becomes the remote working directory. The file is downloaded in text mode
            // into memory and decoded as ASCII. The same connect-check-act pattern repeats in the
            // helpers below.
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        MemoryStream content = new MemoryStream();
                        m_sftpSession.SetTextMode();
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        m_sftpSession.Download(content, sFileName);
                        sResult = System.Text.Encoding.ASCII.GetString(content.ToArray());
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    // Any failure calls Close, which also drops the SSH session and clears the
                    // address and serial, so this instance can no longer open SSH or SFTP. The
                    // other SFTP helpers do the same.
                    Close();
                    throw (e);
                }
            }
            return (sResult);
        }
        public bool SftpUploadFile(string sDirectory, string sFileName, string sFileSource)
        {
            bool bResult = false;
            // All three names must be non-empty, or it returns false without connecting. The local
            // file sFileSource is uploaded in binary mode under sFileName; success returns true,
            // and failure throws.
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory) && !String.IsNullOrEmpty(sFileSource))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        MemoryStream content = new MemoryStream();
                        m_sftpSession.SetBinaryMode();
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        m_sftpSession.Upload(new FileInfo(sFileSource), sFileName);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }
        public bool SftpDownloadFile(string sDirectory, string sFileName, string sFileTarget)
        {
            bool bResult = false;
            // Binary download of the remote file to the local path sFileTarget. Returns true on
            // success and false for an empty argument, and throws otherwise.
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory) && !String.IsNullOrEmpty(sFileTarget))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        MemoryStream content = new MemoryStream();
                        m_sftpSession.SetBinaryMode();
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        m_sftpSession.Download(sFileTarget, sFileName);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }   
        public bool SftpWriteTextFile(string sDirectory, string sFileName, string sFileContent)
        {
            bool bResult = false;
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        MemoryStream content = new MemoryStream();
                        m_sftpSession.SetTextMode();
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        // Empty or null content uploads a single zero byte instead of an empty
                        // file; other text is encoded as ASCII.
                        if (String.IsNullOrEmpty(sFileContent))
                            m_sftpSession.Upload(new byte[1] { 0 }, sFileName, false);
                        else
                            m_sftpSession.Upload(Encoding.ASCII.GetBytes(sFileContent), sFileName, false);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }
        public bool SftpWriteBinFile(string sDirectory, string sFileName, byte[] bytFileContent)
        {
            bool bResult = false;
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        MemoryStream content = new MemoryStream();
                        m_sftpSession.SetBinaryMode();
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        // A null or empty array is written as one zero byte, as in
                        // SftpWriteTextFile.
                        if (bytFileContent == null || bytFileContent.Length == 0)
                            m_sftpSession.Upload(new byte[1] { 0 }, sFileName, false);
                        else
                            m_sftpSession.Upload(bytFileContent, sFileName, false);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }
        public long SftpGetFileSize(string sDirectory, string sFileName)
        {
            // Returns -1 for an empty argument or a missing remote file. The not-found case is
            // caught before the general handler, so it does not close the instance. CheckConfigCfg
            // counts -1 as too small.
            long nRc = -1;
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }
                    if (m_sftpSession.IsConnected)
                    {
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        nRc = m_sftpSession.GetFileSize(sFileName);
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (SftpFileNotFoundException)
                {
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (nRc);
        }
        public bool SftpRenameFile(string sDirectory, string sOldName, string sNewName)
        {
            bool bResult = false;
            // Both names are relative to sDirectory. Returns true on success and false only for an
            // empty argument; on failure it throws after Close.
            if (!String.IsNullOrEmpty(sOldName) && !String.IsNullOrEmpty(sDirectory) && !String.IsNullOrEmpty(sNewName))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        m_sftpSession.RenameFile(sOldName, sNewName);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }
        public bool SftpDeleteFile(string sDirectory, string sFileName)
        {
            bool bResult = false;
            // A missing file returns false without closing the instance, so deleting a file that
            // may not exist leaves the sessions intact. Other failures close the instance and
            // throw.
            if (!String.IsNullOrEmpty(sFileName) && !String.IsNullOrEmpty(sDirectory))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }
                    if (m_sftpSession.IsConnected)
                    {
                        if (!sDirectory.EndsWith("/")) sDirectory += "/";
                        m_sftpSession.RemoteDir = sDirectory;
                        m_sftpSession.DeleteFile(sFileName);
                        bResult = true;
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (SftpFileNotFoundException)
                {
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (bResult);
        }
        public string[] SftpGetDirectoryContent(string sPath)
        {
            string[] arrResult = null;
            // Returns the names of the entries in the remote directory that are not directories.
            // An empty path returns null, and an empty directory returns an empty array.
            if (!String.IsNullOrEmpty(sPath))
            {
                try
                {
                    InitSFTP();
                    if (!m_sftpSession.IsConnected)
                    {
                        m_sftpSession.Connect();
                    }

                    if (m_sftpSession.IsConnected)
                    {
                        if (!sPath.EndsWith("/")) sPath += "/";
                        m_sftpSession.RemoteDir = sPath;
                        System.Collections.IEnumerator ienEnum = m_sftpSession.GetDirListing();
                        List<string> lResult = new List<string>();
                        while (ienEnum.MoveNext())
                        {
                            if (!((ienEnum.Current as Jscape.Sftp.Packets.FileInfo).Attributes.IsDirectory))
                                lResult.Add((ienEnum.Current as Jscape.Sftp.Packets.FileInfo).Name);
                        }
                        arrResult = lResult.ToArray();
                    }
                    else
                    {
                        throw (new Exception("no sftp connection to gateway"));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw (e);
                }
            }
            return (arrResult);
        }
        #endregion

        public string DoCmdStatus(string sCommand)
        {
            // Uses a telnet connection to port 3214 rather than SSH, and a null or empty command
            // returns null. When the connection does not come up, the result is an empty string.
            if (String.IsNullOrEmpty(sCommand))
                return (null);

            try
            {
                TelnetConnection tc = new TelnetConnection(this.ZenriliaIpAddress, 3214);
                string s = String.Empty;
                if (tc.IsConnected)
                {
                    tc.WriteLine(sCommand);
                    // ends at the status line, whatever the status, or when nothing came for Timeout ms
                    DateTime dtLastRead = DateTime.Now;
                    do
                    {
                        // Each round sleeps 50 ms. The idle clock restarts on every non-empty
                        // read, so a steady stream of output can keep the loop running well past
                        // Timeout.
                        System.Threading.Thread.Sleep(50);
                        string sRead = tc.Read();
                        if (!String.IsNullOrEmpty(sRead)) dtLastRead = DateTime.Now;
                        s += sRead;
                    }
                    while (!Regex.IsMatch(s.Trim(), ":sh --status=-?[0-9]+$") && (DateTime.Now - dtLastRead).TotalMilliseconds < Timeout);
                    // :exit ends the remote session. The collected text is returned trimmed and
                    // includes the final status line, from which callers can read the status
                    // number.
                    tc.WriteLine(":exit");
                }

                return (s.Trim());
            }
            catch (Exception e)
            {
                // A failure calls Close, which clears the address just as the SFTP helpers do.
                Close();
                throw (e);
            }
        }

        /// <summary>
        /// Reads SIP connection settings (TLS, port and IP address) from the gateway configuration
        /// </summary>
        /// <param name="sIpAddress"></param>
        /// <param name="sPort"></param>
        /// <returns></returns>
        public object GetUdpConnection(out string sIpAddress, out string sPort)
        {
            // sPort starts as "0". At the end it takes the SIP bind port from config.cfg, 5066
            // when the key is absent, or null when the file held no data.
            sPort = "0";
            NameValueList nvlReturn = new NameValueList();
            if (!Wait5secsForIpAddress(Timeout))
            {
                Close();
                throw new Exception("no connection to gateway");
            }

            string sUdpPort = null;
            bool bTLS = false;
            string sTmpFoamFile = SafeFileStream.GetTempFile("zenrilia");
            try
            {
                SftpDownloadFile("/data/", "config.cfg", sTmpFoamFile);
                CsFoamDataUnit dataUnit = new CsFoamDataUnit(true);
                dataUnit.readData(sTmpFoamFile);
                if (dataUnit.isData())
                {
                    // UDP listener
                    sUdpPort = dataUnit.getString("Box.SipBindPort", "5066", ref m_iErr);
                    string sTlsUdpPort = dataUnit.getString("Box.SipTlsBindPort", "5067", ref m_iErr);
                    // TLS is read only in gateway mode, from DChannel 0, or from DChannel 2 when
                    // unit 0 exists but is not valid, as in GetBaseDialPlan.
                    if (dataUnit.getBool("Box.GatewayMode", false, ref m_iErr))
                    {
                        CsFoamDataUnit phChannelData = new CsFoamDataUnit();
                        if (dataUnit.getSubUnit("Box.DChannel", 0, ref phChannelData))
                        {
                            if (phChannelData.getBool("CfgValid", false, ref m_iErr))
                            {
                                bTLS = phChannelData.getString("GateParams.CallProcTable.sipDefaultGatewayIpMode", "TCP", ref m_iErr) == "TLS";
                            }
                            // no user PRI interface ? try BRI
                            else if (dataUnit.getSubUnit("Box.DChannel", 2, ref phChannelData) && phChannelData.getBool("CfgValid", false, ref m_iErr))
                            {
                                bTLS = phChannelData.getString("GateParams.CallProcTable.sipDefaultGatewayIpMode", "TCP", ref m_iErr) == "TLS";
                            }
                        }
                    }
                }
                dataUnit.Dispose();
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                if (!String.IsNullOrEmpty(sTmpFoamFile) && File.Exists(sTmpFoamFile))
                    File.Delete(sTmpFoamFile);
            }
            NameValue nv = new NameValue("TLS", bTLS.ToString());
            nvlReturn.Add(nv);
            nv = new NameValue("Port", sUdpPort);
            nvlReturn.Add(nv);
            sPort = sUdpPort;
            nv = new NameValue("IpAddress", ZenriliaIpAddress);
            nvlReturn.Add(nv);
            // The address returned is the one this instance resolved, not an address from the
            // config file.
            sIpAddress = ZenriliaIpAddress;
            return (nvlReturn);
        }
    }
}
