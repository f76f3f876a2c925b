/*
 * Rebuilds the gateway dial plan in the device's config.cfg. It downloads the file, switches the
 * box to gateway and simple-config mode, rewrites the call-processing tables of D-channels 0–5
 * around E164Prefix, and configures D-channels 6–9 as analog ports that use their own Analog
 * numbers. The changed tree is then saved twice. It goes back to config.cfg, and Cfg2Lua renders
 * it as config.lua. Each upload uses a .tmp, .bak and rename sequence. "OK" is written only after
 * both uploads. When the file holds no data, nothing is changed or uploaded.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.ServiceProcess;

using ZendaBex;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Set, "OmGateBaseDialplan")]
    public class SetOmGateBaseDialplan : ZenriliaCmdlet
    {
        /// <summary>
        /// Receives the getters' error code by ref; not inspected afterwards.
        /// </summary>
        static int iErr = 0;

        /// <summary>
        /// Mandatory, so PowerShell always binds a value from 0 to 10 before Run; -1 is only the
        /// unbound start value.
        /// </summary>
        private int _ExtensionLength = -1;

        /// <summary>
        /// Sets how many leading called-number digits the inbound regex captures. It is written as
        /// ExtLength on every channel from 0 to 5, and a value of 0 also switches Protocol and the
        /// regex on channels 2–5.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of incoming digits.")]
        [ValidateRange(0, 10)]
        public int ExtensionLength
        {
            get { return _ExtensionLength; }
            set { _ExtensionLength = value; }
        }

        private string _E164Prefix;

        /// <summary>
        /// Must begin with "+" and a digit. It is prepended to the captured extension on inbound
        /// calls and matched against the calling number on outbound calls.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "E.164 Number Prefix (without extension).")]
        [ValidatePattern(@"^\+\d+")]
        public string E164Prefix
        {
            get { return _E164Prefix; }
            set { _E164Prefix = value; }
        }

        private int _CountryCode = -1;

        /// <summary>
        /// Written both as Box.RingBackCountry and as CountryCode in each channel's GateParams.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Country Code (e.g. 1 for USA, 49 for Germany).")]
        [ValidateRange(1, 999)]
        public int CountryCode
        {
            get { return _CountryCode; }
            set { _CountryCode = value; }
        }

        private string _MediationServer;

        /// <summary>
        /// Used as SimpleDestination and as the SIP default gateway address in every inbound rule.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "FQDN of MediationServer with SBA Hardware")]
        [ValidateNotNullOrEmpty()]
        public string MediationServer
        {
            get { return _MediationServer; }
            set { _MediationServer = value; }
        }

        private string _Analog1;

        /// <summary>
        /// Analog1 to Analog4 belong to D-channels 6 to 9 in that order. A port whose number is not
        /// given is marked CfgValid false.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "E.164 Number for Analog Port 1 (FXS1).")]
        [ValidatePattern(@"^\+\d+")]
        public string Analog1
        {
            get { return _Analog1; }
            set { _Analog1 = value; }
        }

        private string _Analog2;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "E.164 Number for Analog Port 2 (FXS2).")]
        [ValidatePattern(@"^\+\d+")]
        public string Analog2
        {
            get { return _Analog2; }
            set { _Analog2 = value; }
        }

        private string _Analog3;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "E.164 Number for Analog Port 3 (FXS3).")]
        [ValidatePattern(@"^\+\d+")]
        public string Analog3
        {
            get { return _Analog3; }
            set { _Analog3 = value; }
        }

        private string _Analog4;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "E.164 Number for Analog Port 4 (FXS4).")]
        [ValidatePattern(@"^\+\d+")]
        public string Analog4
        {
            get { return _Analog4; }
            set { _Analog4 = value; }
        }

        /// <summary>
        /// Kept as a bool behind a string parameter. Boolean.TryParse leaves it false when the text
        /// is not a boolean.
        /// </summary>
        private bool _TLS;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "TLS enabled")]
        [ValidatePattern(@"([tT][rR][uU][eE])|([fF][aA][lL][sS][eE])")]
        public string TLS
        {
            get { return _TLS.ToString(); }
            set {
                // "True"/"false" in any case parse; the bool then chooses TLS on port 5067 or TCP
                // on port 5066 for the SIP gateway.
                Boolean.TryParse(value, out _TLS);
            }
        }

        private string _PackagesPath;

        /// <summary>
        /// Handed to CheckConfigCfg before anything is downloaded.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Local path of installation packages")]
        [ValidateNotNullOrEmpty()]
        public string PackagesPath
        {
            get { return _PackagesPath; }
            set { _PackagesPath = value; }
        }

        public override void Run()
        {
            String tempFile = SafeFileStream.GetTempFile("zenrilia");

            try
            {
                // Runs first, so if it throws, nothing on the device has been touched yet.
                zenrilia.CheckConfigCfg(PackagesPath);

                zenrilia.SftpDownloadFile("/data/", "config.cfg", tempFile);
                CsFoamDataUnit myFDU = new CsFoamDataUnit(true);
                myFDU.readData(tempFile);

                if (myFDU.isData())
                {
                    WriteVerbose(String.Format("Identity: {0} ", Identity));

                    // Box-wide settings. The bind ports 5066 and 5067 are the same two ports the
                    // inbound rules pick from according to TLS.
                    myFDU.setBool("Box.GatewayMode", true);
                    myFDU.setBool("Box.SimpleConfigMode", true);
                    myFDU.setString("Box.RingBackCountry", _CountryCode.ToString());
                    myFDU.setString("Box.SipBindPort", "5066");
                    myFDU.setString("Box.SipTlsBindPort", "5067");

                    // D-channels 0–5 share one rule set built from E164Prefix; the analog ports
                    // follow in a separate loop.
                    for (int i = 0; i < 6; i++)
                    {
                        CsFoamDataUnit sbaDCH = new CsFoamDataUnit();

                        // Only an existing record whose IlidType is "S0" is limited to two
                        // channels in each direction.
                        if (myFDU.getSubUnit("Box.DChannel", i, ref sbaDCH))
                        {
                            String type = sbaDCH.getString("IlidType", "", ref iErr);
                            if (type.Equals("S0"))
                            {
                                sbaDCH.setUShort("UseChannels", (UInt16)2);
                                sbaDCH.setUShort("UseChannelsRX", (UInt16)2);
                                sbaDCH.setUShort("UseChannelsTX", (UInt16)2);
                            }
                        }

                        sbaDCH.setString("ExtLength", _ExtensionLength.ToString());

                        // Protocol is changed only on channels 2–5: 3 when ExtensionLength is 0, 2
                        // otherwise. Channels 0 and 1 keep their stored Protocol.
                        if (i > 1)
                        {
                            if (_ExtensionLength == 0)
                            {
                                sbaDCH.setLong("Protocol", 3);
                            }
                            else
                            {
                                sbaDCH.setLong("Protocol", 2);
                            }
                        }

                        CsFoamDataUnit sbaGP = new CsFoamDataUnit();
                        // The rules live in GateParams record 0; when it is absent, this channel
                        // gets no call-processing changes.
                        if (sbaDCH.getSubUnit("GateParams", 0, ref sbaGP))
                        {
                            sbaGP.setString("SimpleDestination", _MediationServer);
                            sbaGP.setString("InternationalPhone", _E164Prefix);
                            sbaGP.setString("CountryCode", _CountryCode.ToString());
                            sbaGP.setULong("Mode", (UInt32)2);

                            // The count is taken once and index 0 is removed that many times,
                            // because each removal shifts the rest down. For example, n = 3
                            // removes three entries and empties the table. Clearing first means a
                            // rerun replaces the rules instead of adding to them.
                            int n = sbaGP.getMemberCount("CallProcTable");
                            while (n-- > 0)
                            {
                                sbaGP.removeElement("CallProcTable", 0);
                                sbaGP.getMemberCount("CallProcTable");
                            }
                            n = sbaGP.getMemberCount("CallProcTableOut");
                            while ((n--) > 0)
                            {
                                sbaGP.removeElement("CallProcTableOut", 0);
                                sbaGP.getMemberCount("CallProcTableOut");
                            }
                            // Exactly one inbound rule is recreated at index 0 and its fields are
                            // set through the "CallProcTable." path. Action "stop" ends processing
                            // after this rule.
                            sbaGP.createSubUnit("CallProcTable", 0);
                            sbaGP.setString("CallProcTable.Description", "Ocs Inbound Rule");
                            sbaGP.setString("CallProcTable.cngDetection", "off");
                            sbaGP.setString("CallProcTable.cngDetectionTimeout", "15");
                            sbaGP.setString("CallProcTable.action", "stop");
                            sbaGP.setString("CallProcTable.disabled", "no");
                            sbaGP.setString("CallProcTable.Destination", "SIP");

                            // Both regexes split the input into four comma-separated fields, which
                            // feed the four \1–\4 replacements below. The pattern is set only on
                            // channels 2–5.
                            if (i > 1)
                            {
                                if (_ExtensionLength == 0)
                                {
                                    sbaGP.setString("CallProcTable.RegularExpression", @"^(.*),(.*),(.*),(.*)");
                                }
                                else
                                {
                                    // The dot string is ten characters long, which matches the
                                    // ValidateRange maximum of 10, so Substring stays in range.
                                    // For example, ExtensionLength 3 gives ^(...),(.*),(.*),(.*).
                                    // The input "123,x,y,z" then yields \1 = "123", and a prefix
                                    // of "+4930555" gives a called number of "+4930555123".
                                    sbaGP.setString("CallProcTable.RegularExpression", @"^(" + "..........".Substring(0, _ExtensionLength) + @"),(.*),(.*),(.*)");
                                }
                            }

                            // The prefix followed by group 1 turns the short extension into a full
                            // E.164 number.
                            sbaGP.setString("CallProcTable.replacedCalledPartyNumber", @"" + _E164Prefix + @"\1");
                            sbaGP.setString("CallProcTable.replacedCallingPartyNumber1", @"\2");
                            sbaGP.setString("CallProcTable.replacedCallingPartyNumber2", @"\3");
                            sbaGP.setString("CallProcTable.replacedRedirectedPartyNumber", @"\4");
                            sbaGP.setString("CallProcTable.replacedFaxCSID", "");
                            sbaGP.setString("CallProcTable.sipDefaultGatewayIpAddress", _MediationServer);
                            sbaGP.setString("CallProcTable.sipDefaultGatewayIpMode", _TLS ? "TLS" : "TCP");
                            sbaGP.setString("CallProcTable.sipDefaultGatewayIpPort", _TLS ? "5067" : "5066");
                            sbaGP.setString("CallProcTable.AdditionalParameters", "");
                            // Fax routing is turned off, and the fax fields get pass-through
                            // defaults on TCP port 5060.
                            sbaGP.setString("CallProcTable.faxRouting", "off");
                            sbaGP.setString("CallProcTable.faxDestination", "SIP");
                            sbaGP.setString("CallProcTable.faxRegularExpression", "(.*),(.*),(.*),(.*)");
                            sbaGP.setString("CallProcTable.faxReplacedCalledPartyNumber", @"\1");
                            sbaGP.setString("CallProcTable.faxReplacedCallingPartyNumber1", @"\2");
                            sbaGP.setString("CallProcTable.faxReplacedCallingPartyNumber2", @"\3");
                            sbaGP.setString("CallProcTable.faxReplacedRedirectedPartyNumber", @"\4");
                            sbaGP.setString("CallProcTable.faxReplacedFaxCSID", "");
                            sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpAddress", "");
                            sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpMode", "TCP");
                            sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpPort", "5060");
                            sbaGP.setString("CallProcTable.faxAdditionalParameters", "");

                            // One unit is reused for the three outbound rules. Each getSubUnit
                            // refills it by ref, and it is disposed after each rule is filled.
                            CsFoamDataUnit sbaCPTO = new CsFoamDataUnit();

                            sbaGP.createSubUnit("CallProcTableOut", 0);
                            sbaGP.getSubUnit("CallProcTableOut", 0, ref sbaCPTO);
                            sbaCPTO.setString("Description", "OCS Outbound Rule");
                            // Rule 0 matches a calling number that starts with the prefix. The
                            // backslash escapes the prefix's leading "+". With prefix "+4930555",
                            // the calling number "+4930555123" leaves \2 = "123". Action "next"
                            // passes the call on to rule 1.
                            sbaCPTO.setString("RegularExpression", @"^(.*),\" + _E164Prefix + @"(.*),.*,(.*)");
                            sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                            sbaCPTO.setString("replacedCallingPartyNumber1", @"\2");
                            sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                            sbaCPTO.setString("action", "next");
                            sbaCPTO.setString("disabled", "no");
                            sbaCPTO.Dispose();

                            sbaGP.createSubUnit("CallProcTableOut", 1);
                            sbaGP.getSubUnit("CallProcTableOut", 1, ref sbaCPTO);
                            sbaCPTO.setString("Description", "Redirected Calls");
                            // Rule 1 clears the calling number of any call whose calling field
                            // still starts with "+", then continues to rule 2.
                            sbaCPTO.setString("RegularExpression", @"^(.*),\+(.*),.*,(.*)");
                            sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                            sbaCPTO.setString("replacedCallingPartyNumber1", @"");
                            sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                            sbaCPTO.setString("action", "next");
                            sbaCPTO.setString("disabled", "no");
                            sbaCPTO.Dispose();

                            sbaGP.createSubUnit("CallProcTableOut", 2);
                            sbaGP.getSubUnit("CallProcTableOut", 2, ref sbaCPTO);
                            sbaCPTO.setString("Description", "OCS Outbound Route");
                            // Rule 2 lets through only called numbers that begin with a digit.
                            // "stop" ends evaluation, so the order 0, 1, 2 matters.
                            sbaCPTO.setString("RegularExpression", @"^([0-9].*),(.*),.*,(.*)");
                            sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                            sbaCPTO.setString("replacedCallingPartyNumber1", @"\2");
                            sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                            sbaCPTO.setString("action", "stop");
                            sbaCPTO.setString("disabled", "no");
                            sbaCPTO.Dispose();
                        }
                    }

                    // Channels 6–9 are the analog ports. The switch maps each index to its Analog
                    // parameter, and a port left unset keeps e164 null.
                    for (int i = 6; i < 10; i++)
                    {
                        String e164 = null;

                        CsFoamDataUnit sbaDCH = new CsFoamDataUnit();

                        if (myFDU.getSubUnit("Box.DChannel", i, ref sbaDCH))
                        {
                            switch (i)
                            {
                                case 6:
                                    if (_Analog1 != null)
                                        e164 = _Analog1;
                                    break;
                                case 7:
                                    if (_Analog2 != null)
                                        e164 = _Analog2;
                                    break;
                                case 8:
                                    if (_Analog3 != null)
                                        e164 = _Analog3;
                                    break;
                                case 9:
                                    if (_Analog4 != null)
                                        e164 = _Analog4;
                                    break;
                                default:
                                    break;
                            }

                            // With no number, the port is only marked invalid and its tables are
                            // left as they were.
                            if (e164 == null)
                            {
                                sbaDCH.setBool("CfgValid", false);
                            }
                            else 
                            {
                                sbaDCH.setBool("CfgValid", true);
                                // An analog port carries a single channel in each direction.
                                sbaDCH.setUShort("UseChannels", (UInt16)1);
                                sbaDCH.setUShort("UseChannelsRX", (UInt16)1);
                                sbaDCH.setUShort("UseChannelsTX", (UInt16)1);

                                CsFoamDataUnit sbaGP = new CsFoamDataUnit();
                                if (sbaDCH.getSubUnit("GateParams", 0, ref sbaGP))
                                {
                                    sbaGP.setString("SimpleDestination", _MediationServer);
                                    // InternationalPhone gets the port's own number here, unlike
                                    // the ISDN channels, which get E164Prefix.
                                    sbaGP.setString("InternationalPhone", e164);
                                    sbaGP.setString("CountryCode", _CountryCode.ToString());

                                    // Same clear-by-count loop as above; removing index 0 n times
                                    // empties the table.
                                    int n = sbaGP.getMemberCount("CallProcTable");
                                    while (n-- > 0)
                                    {
                                        sbaGP.removeElement("CallProcTable", 0);
                                        sbaGP.getMemberCount("CallProcTable");
                                    }
                                    n = sbaGP.getMemberCount("CallProcTableOut");
                                    while ((n--) > 0)
                                    {
                                        sbaGP.removeElement("CallProcTableOut", 0);
                                        sbaGP.getMemberCount("CallProcTableOut");
                                    }
                                    sbaGP.createSubUnit("CallProcTable", 0);
                                    sbaGP.setString("CallProcTable.Description", "Ocs Inbound Rule");
                                    sbaGP.setString("CallProcTable.cngDetection", "off");
                                    sbaGP.setString("CallProcTable.cngDetectionTimeout", "15");
                                    sbaGP.setString("CallProcTable.action", "stop");
                                    sbaGP.setString("CallProcTable.disabled", "no");
                                    sbaGP.setString("CallProcTable.Destination", "SIP");
                                    // The called field must end in "#" before the first comma, and
                                    // the "#" is stripped. For example, "5551234#,..." gives \1 =
                                    // "5551234". The calling number is replaced by the port's own
                                    // number.
                                    sbaGP.setString("CallProcTable.RegularExpression", @"^(.*)#,(.*),(.*),(.*)");
                                    sbaGP.setString("CallProcTable.replacedCalledPartyNumber", @"\1");
                                    sbaGP.setString("CallProcTable.replacedCallingPartyNumber1", e164);
                                    sbaGP.setString("CallProcTable.replacedCallingPartyNumber2", @"\3");
                                    sbaGP.setString("CallProcTable.replacedRedirectedPartyNumber", @"\4");
                                    sbaGP.setString("CallProcTable.replacedFaxCSID", "");
                                    sbaGP.setString("CallProcTable.sipDefaultGatewayIpAddress", _MediationServer);
                                    sbaGP.setString("CallProcTable.sipDefaultGatewayIpMode", _TLS ? "TLS" : "TCP");
                                    sbaGP.setString("CallProcTable.sipDefaultGatewayIpPort", _TLS ? "5067" : "5066");
                                    sbaGP.setString("CallProcTable.AdditionalParameters", "");
                                    sbaGP.setString("CallProcTable.faxRouting", "off");
                                    sbaGP.setString("CallProcTable.faxDestination", "SIP");
                                    sbaGP.setString("CallProcTable.faxRegularExpression", "(.*),(.*),(.*),(.*)");
                                    sbaGP.setString("CallProcTable.faxReplacedCalledPartyNumber", @"\1");
                                    sbaGP.setString("CallProcTable.faxReplacedCallingPartyNumber1", @"\2");
                                    sbaGP.setString("CallProcTable.faxReplacedCallingPartyNumber2", @"\3");
                                    sbaGP.setString("CallProcTable.faxReplacedRedirectedPartyNumber", @"\4");
                                    sbaGP.setString("CallProcTable.faxReplacedFaxCSID", "");
                                    sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpAddress", "");
                                    sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpMode", "TCP");
                                    sbaGP.setString("CallProcTable.faxSipDefaultGatewayIpPort", "5060");
                                    sbaGP.setString("CallProcTable.faxAdditionalParameters", "");

                                    CsFoamDataUnit sbaCPTO = new CsFoamDataUnit();

                                    sbaGP.createSubUnit("CallProcTableOut", 0);
                                    sbaGP.getSubUnit("CallProcTableOut", 0, ref sbaCPTO);
                                    sbaCPTO.setString("Description", "OCS Outbound Rule");
                                    // Same prefix match as rule 0 on the ISDN channels, still
                                    // based on E164Prefix rather than the port number.
                                    sbaCPTO.setString("RegularExpression", @"^(.*),\" + _E164Prefix + @"(.*),.*,(.*)");
                                    sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                                    sbaCPTO.setString("replacedCallingPartyNumber1", @"\2");
                                    sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                                    sbaCPTO.setString("action", "next");
                                    sbaCPTO.setString("disabled", "no");

                                    sbaGP.createSubUnit("CallProcTableOut", 1);
                                    sbaGP.getSubUnit("CallProcTableOut", 1, ref sbaCPTO);
                                    sbaCPTO.setString("Description", "Redirected Calls");
                                    sbaCPTO.setString("RegularExpression", @"^(.*),\+(.*),.*,(.*)");
                                    sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                                    sbaCPTO.setString("replacedCallingPartyNumber1", @"");
                                    sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                                    sbaCPTO.setString("action", "next");
                                    sbaCPTO.setString("disabled", "no");

                                    sbaGP.createSubUnit("CallProcTableOut", 2);
                                    sbaGP.getSubUnit("CallProcTableOut", 2, ref sbaCPTO);
                                    sbaCPTO.setString("Description", "OCS Outbound Route");
                                    // The port's route matches only a called number equal to its
                                    // own number, with the leading "+" escaped. For example, e164
                                    // "+4930555200" gives ^(\+4930555200),(.*),.*,(.*).
                                    sbaCPTO.setString("RegularExpression", @"^(\" + e164 + @"),(.*),.*,(.*)");
                                    sbaCPTO.setString("replacedCalledPartyNumber", @"\1");
                                    sbaCPTO.setString("replacedCallingPartyNumber1", @"\2");
                                    sbaCPTO.setString("replacedRedirectedPartyNumber", @"\3");
                                    sbaCPTO.setString("action", "stop");
                                    sbaCPTO.setString("disabled", "no");
                                }
                            }
                        }
                    }

                    // The whole edited tree, including the untouched channels, is written back
                    // over the temp file before upload.
                    myFDU.writeData(tempFile);

                    // The new content lands as .tmp first. The old .bak is dropped, the live file
                    // becomes .bak, and the .tmp is renamed into place. Until then, the previous
                    // config.cfg stays on the device.
                    zenrilia.SftpUploadFile("/data/", "config.cfg.tmp", tempFile);
                    zenrilia.SftpDeleteFile("/data/", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg.tmp", "config.cfg");

                    // The Lua file is rendered from the in-memory tree rather than re-read from
                    // disk, so it matches the config.cfg just uploaded.
                    Cfg2Lua c2l = new Cfg2Lua();
                    c2l.SaveFoamAsLua(myFDU, 0);
                    byte[] luaFile = c2l.luaBytes();

                    zenrilia.SftpWriteBinFile("/data/", "config.lua.tmp", luaFile);
                    zenrilia.SftpDeleteFile("/data/", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua.tmp", "config.lua");

                    // Reached only when both upload sequences finished without an exception.
                    WriteObject("OK");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs after success or after the rethrow, so the local copy never outlives the
                // call.
                if (!String.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }
    }
}
