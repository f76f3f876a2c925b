/*
 * Exposes license values of the connected gateway as PowerShell cmdlets, each a thin wrapper
 * around zenrilia.LicInfo or zenrilia.DoCmdSsh on the connection that ZenriliaCmdlet sets up
 * before Run is called. The tag cmdlet passes all seven LicInfo arguments from its parameters. The
 * other LicInfo cmdlets fix product and module code to "-1" and supply their own tag name and
 * type. A non-empty string reply is split on carriage returns and line feeds, and only a split of
 * exactly five entries is accepted, with the value taken from index 2. Each cmdlet converts that
 * value to its own type and falls back to a fixed default, or to the raw reply, on any other shape
 * or exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using ZendaBex;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmLicenseTag")]
    public class GetOmLicenseTag : ZenriliaCmdlet
    {
        private string _TagName;
        /// <summary>
        /// These defaults apply only when a parameter is omitted; ValidateNotNullOrEmpty rejects a
        /// supplied null or empty value, so _File can be empty only by default.
        /// </summary>
        private string _TagModuleCode = "0";
        private string _TagType = "string";
        private string _ProductCode = "-1";
        private string _ModuleCode = "-1";
        private string _Path = "/data/";
        private string _File = "";

        /// <summary>
        /// Mandatory and positional at 1, directly after the base class's Identity at position 0;
        /// pipeline objects with a TagName property bind here too.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag name")]
        [ValidateNotNullOrEmpty]
        public string TagName
        {
            get { return _TagName; }
            set { _TagName = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag moduletag code")]
        public string TagModuleCode
        {
            get { return _TagModuleCode; }
            set { _TagModuleCode = value; }
        }

        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag type (bool,int,string)")]
        [ValidateNotNullOrEmpty]
        public string TagType
        {
            get { return _TagType; }
            set { _TagType = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 4, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Code of the product")]
        public string ProductCode
        {
            get { return _ProductCode; }
            set { _ProductCode = value; }
        }

        [Parameter(Position = 5, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Code of the moduletag")]
        [ValidateNotNullOrEmpty]
        public string ModuleCode
        {
            get { return _ModuleCode; }
            set { _ModuleCode = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 6, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 7, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        /// <summary>
        /// Passes the parameters to LicInfo in a fixed order: product, module, path, file, type,
        /// tag module, tag name. The other LicInfo cmdlets in this file use the same order with
        /// literals.
        /// </summary>
        public override void Run()
        {
            object licInfoVal = zenrilia.LicInfo(ProductCode, ModuleCode, Path, File, TagType, TagModuleCode, TagName);
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                // Only a non-empty string counts as a legacy reply; any other object, including
                // null, is written unchanged in the else branch.
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    // Splitting on "\r" and "\n" separately leaves an empty entry for each CRLF.
                    // Three lines joined by CRLF therefore give "a","","b","","c", with "b" at
                    // index 2. Five lines joined by LF alone also give five entries, with the
                    // third line at index 2.
                    if (splitString.Length == 5)
                    {
                        WriteObject(splitString[2]);
                    }
                    else
                    {
                        // A string reply with any other entry count is reported as null rather
                        // than passed through.
                        WriteObject(null);
                    }
                }
                else
                {
                    // otherwise return the value as it is
                    WriteObject(licInfoVal);
                }
            }
            catch
            {
                // Any exception while splitting or writing yields null, the same as a malformed
                // reply.
                WriteObject(null);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseDateLimit")]
    public class GetOmLicenseDateLimit : ZenriliaCmdlet
    {
        private string _Path = "/data/";
        private string _File = "";

        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        [ValidateNotNullOrEmpty]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // Same lookup with the tag fixed to DateLimit, requested as type "string" with tag
            // module "0".
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "string", "0", "DateLimit");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        DateTime dt;
                        // Only an exact eight-digit yyyyMMdd value is accepted. The invariant
                        // culture keeps the parse independent of the session culture, and with
                        // DateTimeStyles.None the result has Kind Unspecified.
                        if (DateTime.TryParseExact(splitString[2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            WriteObject(dt);
                        }
                        else
                        {
                            // A reply that arrives but cannot be read as a date maps to
                            // DateTime.MaxValue. A missing reply or an exception maps to
                            // DateTime.MinValue, so the two outcomes stay distinguishable.
                            WriteObject(DateTime.MaxValue);
                        }
                    }
                    else
                    {
                        WriteObject(DateTime.MaxValue);
                    }
                }
                else
                {
                    // Null, an empty string and any non-string reply all end up here.
                    WriteObject(DateTime.MinValue);
                }
            }
            catch
            {
                WriteObject(DateTime.MinValue);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseSerialCode")]
    public class GetOmLicenseSerialCode : ZenriliaCmdlet
    {
        private string _Path = "/data/";
        private string _File = "";

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // Tag SerialCode is read as a string. Unlike the tag cmdlet, every fallback path
            // writes the raw LicInfo result instead of null.
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "string", "0", "SerialCode");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        WriteObject(splitString[2]);
                    }
                    else
                    {
                        // Passes the whole multi-line reply through when the entry count is not
                        // five.
                        WriteObject(licInfoVal);
                    }
                }
                else
                {
                    WriteObject(licInfoVal);
                }
            }
            catch
            {
                WriteObject(licInfoVal);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseSerialNumber")]
    public class GetOmLicenseSerialNumber : ZenriliaCmdlet
    {
        private string _Path = "/data/";
        private string _File = "";

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // SerialNumber is requested with type "int", and the extracted entry is converted with
            // Int32.Parse.
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "int", "0", "SerialNumber");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        // Int32.Parse allows surrounding whitespace and a leading sign. It throws
                        // on other text or on values outside the Int32 range, and the catch below
                        // turns that into 0.
                        int serialNumber = Int32.Parse(splitString[2]);
                        WriteObject(serialNumber);
                    }
                    else
                    {
                        WriteObject(0);
                    }
                }
                else
                {
                    WriteObject(0);
                }
            }
            catch
            {
                // Every failure path, parse errors included, writes 0, so a stored 0 and a failed
                // lookup produce the same output.
                WriteObject(0);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseEnabled")]
    public class GetOmLicenseEnabled : ZenriliaCmdlet
    {
        private string _TagModuleCode = "0";
        private string _Path = "/data/";
        private string _File = "";

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag moduletag code")]
        public string TagModuleCode
        {
            get { return _TagModuleCode; }
            set { _TagModuleCode = value; }
        }

        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        [ValidateNotNullOrEmpty]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // Asks for the Enable tag as type bool for the given tag module; product and module
            // code stay at "-1".
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "bool", TagModuleCode, "Enable");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        // The digits "1" and "0" are mapped directly before falling back to
                        // Boolean.Parse.
                        if (splitString[2] == "1")
                        {
                            WriteObject(true);
                        }
                        else if (splitString[2] == "0")
                        {
                            WriteObject(false);
                        }
                        else
                        {
                            // Boolean.Parse accepts "True" or "False" in any case with surrounding
                            // whitespace. Anything else, such as "yes", throws into the catch.
                            Boolean enabled = Boolean.Parse(splitString[2]);
                            WriteObject(enabled);
                        }
                    }
                    else
                    {
                        WriteObject(false);
                    }
                }
                else
                {
                    WriteObject(false);
                }
            }
            catch
            {
                // On an exception the raw LicInfo result is written, so this cmdlet can emit a
                // string instead of a Boolean when the value cannot be parsed.
                WriteObject(licInfoVal);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseMaxLines")]
    public class GetOmLicenseMaxLines : ZenriliaCmdlet
    {
        private string _TagModuleCode = "0";
        private string _Path = "/data/";
        private string _File = "";

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag moduletag code")]
        public string TagModuleCode
        {
            get { return _TagModuleCode; }
            set { _TagModuleCode = value; }
        }

        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        [ValidateNotNullOrEmpty]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        [ValidateNotNullOrEmpty]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // MaxLines is requested as int for the given tag module and converted like the serial
            // number. A five-entry reply with " 30" at index 2 yields 30, and any other shape or
            // parse failure yields 0.
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "int", TagModuleCode, "MaxLines");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        int maxLines = Int32.Parse(splitString[2]);
                        WriteObject(maxLines);
                    }
                    else
                    {
                        WriteObject(0);
                    }
                }
                else
                {
                    WriteObject(0);
                }
            }
            catch
            {
                WriteObject(0);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmLicenseMaxUsers")]
    public class GetOmLicenseMaxUsers : ZenriliaCmdlet
    {
        private string _TagModuleCode = "0";
        private string _Path = "/data/";
        private string _File = "";

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Tag moduletag code")]
        public string TagModuleCode
        {
            get { return _TagModuleCode; }
            set { _TagModuleCode = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to the license directory")]
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Search string of the license file")]
        public string File
        {
            get { return _File; }
            set { _File = value; }
        }

        public override void Run()
        {
            // Same flow as the MaxLines cmdlet with the MaxUsers tag; parameter positions and
            // defaults also match.
            object licInfoVal = zenrilia.LicInfo("-1", "-1", Path, File, "int", TagModuleCode, "MaxUsers");
            try
            {
                // check the legacy licensing first
                string licString = licInfoVal as string;
                if (string.IsNullOrEmpty(licString) == false)
                {
                    // the value is expected in the third of five result lines
                    string[] splitString = licString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);
                    if (splitString.Length == 5)
                    {
                        int maxUsers = Int32.Parse(splitString[2]);
                        WriteObject(maxUsers);
                    }
                    else
                    {
                        WriteObject(0);
                    }
                }
                else
                {
                    WriteObject(0);
                }
            }
            catch
            {
                WriteObject(0);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "OmIsLicenseFree")]
    public class GetOmIsLicenseFree : ZenriliaCmdlet
    {
        public override void Run()
        {
            // Unlike the other cmdlets, this one runs a shell command over the connection instead
            // of LicInfo and inspects its text output.
            object isLicFreeAnswer = zenrilia.DoCmdSsh("i2cinfo -l");
            // Starts as false, so an empty reply, a non-string reply or an exception all leave
            // false as the result.
            object isLicFree = false;
            try
            {
                string isLicFreeString = isLicFreeAnswer as string;
                if (string.IsNullOrEmpty(isLicFreeString) == false)
                {
                    List<string> isLicFreeSplitted = new List<string>(isLicFreeString.Split(new string[] { "\r", "\n" }, StringSplitOptions.None));
                    foreach (string tmp in isLicFreeSplitted)
                    {
                        // Case-insensitive substring test per line. A line such as "Gateway
                        // running WITHOUT LICENSE" matches, and the first match ends the search.
                        // The phrase must sit on a single line to be found.
                        if (tmp.ToUpper().Contains(("without license").ToUpper()))
                        {
                            isLicFree = true;
                            break;
                        }
                    }
                }
                else
                {
                    isLicFree = false;
                }
            }
            catch
            {
                isLicFree = false;
            }
            // Written after the try/catch, so exactly one Boolean is emitted on every path.
            WriteObject(isLicFree);
        }
    }
}
