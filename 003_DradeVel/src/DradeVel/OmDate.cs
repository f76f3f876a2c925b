/*
 * Cmdlets read and set the gateway's clock and time zone over the zenrilia connection, plus one
 * that lists Linux time zone names. GetOmDateTime runs date through SSH, finds the first output
 * line that looks like a timestamp and parses it into a DateTime. SetOmDateTime builds the target
 * time from either DateTime or Date plus Time and edits Box.NtpServer and Box.TimeZone in
 * config.cfg. It writes config.cfg and config.lua back through .tmp/.bak renames and finally runs
 * date -s. The time zone comes from Timezone, or is matched from the local machine's zone through
 * timezoneinfo.simple_time_zone_map.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using ZendaBex;
using foam_cswrapper;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmDateTime")]
    public class GetOmDateTime : ZenriliaCmdlet
    {
        public override void Run()
        {
            // The shell command tries the formatted output first and falls back to plain date if
            // the format option fails.
            string dateString = zenrilia.DoCmdSsh("if ! date +'%Y/%m/%d %H:%M:%S'; then date; fi;");
            // An output of exactly 'date' ends the cmdlet without writing anything.
            if (dateString.CompareTo("date") == 0) return;
            // Group 1 is the numeric timestamp, group 2 an optional CET, CEST or 'UTC ' tag, and
            // group 3 whatever follows.
            Regex dateMatcher = new Regex(@"(\d+/\d+/\d+\s+\d+:\d+:\d+)(CET|CEST|UTC\s)*(.*)");
            string[] lines = dateString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach(string line in lines) 
            {
                if (dateMatcher.IsMatch(line)) {
                    WriteVerbose(line);
                    // Rebuilds the string from this line's timestamp plus group 3 of a match
                    // against the whole output string, not just this line.
                    dateString = dateMatcher.Match(line).Groups[1].Value + dateMatcher.Match(dateString).Groups[3].Value;
                    IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
                    DateTime date;
                    // Tries the formatted layout first, then the month-name layout of plain date
                    // output, then a general parse. 'failed' is written only if all three fail.
                    if ( !(DateTime.TryParseExact(dateString, "yyyy/MM/dd HH:mm:ss", 
                        culture, System.Globalization.DateTimeStyles.None, out date))
                        && !(DateTime.TryParseExact(dateString, "MMM d HH:mm:ss yyyy", 
                        culture, System.Globalization.DateTimeStyles.None, out date))
                        && !(DateTime.TryParse(dateString, out date)) )
                    {
                        WriteObject("failed");
                    } else {
                        WriteObject(date);
                    }
                    // Only the first matching line is used.
                    break;
                }
            }
        }
    }

    [Cmdlet(VerbsCommon.Set, "OmDateTime")]
    public class SetOmDateTime : ZenriliaCmdlet
    {
        private string _Date;
        /// <summary>
        /// Two digits each for month, day and year, matching the MM/dd/yy parse in Run.
        /// </summary>
        [ValidatePatternAttribute(@"^\d\d/\d\d/\d\d$")]
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage="Date as string MM/DD/YY")]
        public string Date
        {
            get { return _Date; }
            set { _Date = value; }
        }
        private string _Time;
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage="Time as string HH:MM:SS")]
        [ValidatePatternAttribute(@"^\d\d:\d\d:\d\d$")]
        public string Time
        {
            get { return _Time; }
            set { _Time = value; }
        }
        private DateTime _DateTime;
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage="Date and Time as DateTime object")]
        [ValidateNotNullOrEmpty]
        public DateTime DateTime
        {
            get { return _DateTime; }
            set { _DateTime = value; }
        }
        private string _Ntp;
        /// <summary>
        /// The pattern accepts exactly three alphabetic labels joined by dots, so names with
        /// digits, hyphens or more labels are rejected, as are IP addresses.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage="NTP Server Address (eg. pool.ntp.org)")]
        [ValidatePatternAttribute(@"^[A-Za-z]+\.[A-Za-z]+\.[A-Za-z]+$")]
        public string NtpServer
        {
            get { return _Ntp; }
            set { _Ntp = value; }
        }
        private string _Timezone;
        /// <summary>
        /// The pattern requires two capitalised alphabetic parts joined by a slash. The value is
        /// used directly as a path under /usr/share/zoneinfo.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage="Name of Timezone. 'Get-OmTimeZoneNames' retrieves a list of valid timezone names")]
        [ValidatePatternAttribute(@"^[A-Z][A-Za-z]+\/[A-Z][A-Za-z]+$")]
        public string Timezone
        {
            get { return _Timezone; }
            set { _Timezone = value; }
        }
        private string _PackagesPath;
        [Parameter(Mandatory=false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Local path of installation packages")]
        [ValidateNotNullOrEmpty]
        public string PackagesPath
        {
            get { return _PackagesPath; }
            set { _PackagesPath = value; }
        }
        public override void Run()
        {
            // Year 1 is the DateTime default, taken to mean the DateTime parameter was not
            // supplied. In that case both Date and Time must be given.
            if (DateTime.Year == 1)
            {
                if (String.IsNullOrEmpty(Date) || String.IsNullOrEmpty(Time)) 
                    throw new Exception("invalid Date/Time");
            }
            IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
            string dateString = "";
            if (DateTime.Year == 1)
            {
                dateString = String.Format("{0} {1}", Date, Time);
                // Parsing writes straight into the _DateTime field, so the DateTime.ToString call
                // below uses the combined value.
                if (false == DateTime.TryParseExact(dateString, "MM/dd/yy HH:mm:ss",
                    culture, System.Globalization.DateTimeStyles.None, out _DateTime))
                    throw new Exception("invalid Date/Time");
            }
            // Normalised to MM/dd/yy HH:mm:ss with en-US culture. This is the string later passed
            // to date -s.
            dateString = DateTime.ToString("MM/dd/yy HH:mm:ss", culture);
            string tmpFile = ZendaBex.SafeFileStream.GetTempFile("zenrilia");
            try
            {
                zenrilia.CheckConfigCfg(PackagesPath);
                zenrilia.SftpDownloadFile("/data/", "config.cfg", tmpFile);
                CsFoamDataUnit cfgRoot = new CsFoamDataUnit(true);
                cfgRoot.readData(tmpFile);
                // If the downloaded file holds no data, no configuration is changed, but date -s
                // still runs at the end.
                if (cfgRoot.isData())
                {
                    if (!String.IsNullOrEmpty(NtpServer))
                    {
                        cfgRoot.setString("Box.NtpServer", NtpServer);
                    }
                    if (!String.IsNullOrEmpty(Timezone))
                    {
                        cfgRoot.setString("Box.TimeZone", Timezone);
                        // Copying the zone file over /etc/localtime applies the zone on the
                        // gateway, while Box.TimeZone records it in the configuration.
                        zenrilia.DoCmdSsh("cp /usr/share/zoneinfo/" + Timezone + " /etc/localtime");
                    } else {
                        ZoneInfo newZone = null;
                        // Without Timezone, the local machine's zone is mapped to an entry in the
                        // table, first by its Windows standard name against winid, then by UTC
                        // offset.
                        string wintimezoneid = TimeZone.CurrentTimeZone.StandardName;
                        foreach (ZoneInfo zinfo in timezoneinfo.simple_time_zone_map)
                        {
                            if (zinfo.winid == wintimezoneid)
                            {
                                newZone = zinfo;
                                break;
                            }
                        }
                        if (newZone == null)
                        {
                            // Example: an offset of one hour and zero minutes gives '1:0', becomes
                            // '+1:0' and then '+1'. Five hours thirty gives '+5:30'. The first
                            // table entry with an equal offset string wins.
                            string offset = String.Format("{0}:{1}", 
                                TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now).Hours,
                                TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now).Minutes);
                            if (!offset.StartsWith("-"))
                            {
                                offset = "+" + offset;
                            }
                            if (offset.EndsWith(":0"))
                            {
                                offset = offset.Substring(0, offset.IndexOf(":"));
                            }
                            foreach (ZoneInfo zinfo in timezoneinfo.simple_time_zone_map)
                            {
                                if (zinfo.offset == offset)
                                {
                                    newZone = zinfo;
                                    break;
                                }
                            }
                        }
                        // If neither lookup finds an entry, Box.TimeZone and /etc/localtime are
                        // left unchanged.
                        if (newZone != null) 
                        {
                            cfgRoot.setString("Box.TimeZone", newZone.link);
                            zenrilia.DoCmdSsh("cp /usr/share/zoneinfo/" + newZone.link + " /etc/localtime");
                        }
                    }
                    // The edited tree is written back over the local temporary file before it is
                    // uploaded.
                    cfgRoot.writeData(tmpFile);

                    // The sequence is: upload to .tmp, drop the old .bak, move the live file to
                    // .bak, then move .tmp into place. The previous config.cfg therefore survives
                    // as config.cfg.bak.
                    zenrilia.SftpUploadFile("/data/", "config.cfg.tmp", tmpFile);
                    zenrilia.SftpDeleteFile("/data/", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg", "config.cfg.bak");
                    zenrilia.SftpRenameFile("/data/", "config.cfg.tmp", "config.cfg");
                    
                    // config.lua is regenerated from the same edited tree, so both files carry the
                    // same settings.
                    ZendaBex.Cfg2Lua cfg2Lua = new ZendaBex.Cfg2Lua();
                    cfg2Lua.SaveFoamAsLua(cfgRoot, 0);
                    byte[] luaBytes = cfg2Lua.luaBytes();
                    zenrilia.SftpWriteBinFile("/data/", "config.lua.tmp", luaBytes);
                    
                    zenrilia.SftpDeleteFile("/data/", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua", "config.lua.bak");
                    zenrilia.SftpRenameFile("/data/", "config.lua.tmp", "config.lua");
                }
            }
            catch (Exception e)
            {
              // Errors in the configuration step become warnings only. The clock is still set
              // below.
              WriteWarning(e.Message);
            }
            finally
            {
                if (!String.IsNullOrEmpty(tmpFile) && File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
            // Runs after the finally block whether or not the configuration step failed. The
            // shell's output from date -s is the cmdlet's result.
            WriteObject(zenrilia.DoCmdSsh("date -s '" + dateString + "'"));
        }
    }

    /// <summary>
    /// Derives from PSCmdlet, not ZenriliaCmdlet, and does not use zenrilia.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "OmTimeZoneNames")]
    public class GetOmTimeZoneNames : PSCmdlet
    {
        /// <summary>
        /// Needs no gateway connection. The names come from timezoneinfo and are the values the
        /// Timezone parameter of Set-OmDateTime expects.
        /// </summary>
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            WriteObject(timezoneinfo.getLinuxTimeZoneNames());
        }
    }
}
