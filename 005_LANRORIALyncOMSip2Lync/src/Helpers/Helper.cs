/*
 * Static utilities shared by the configurator: a lazily created logger that WriteOutput and the
 * other methods report through, address normalization for SIP and telephone URIs, lookup of a
 * machine certificate by friendly name, and license values fetched through cmdlets into static
 * properties. DetermineSDPToUse picks a header from the caller's user agent using
 * Settings.SdpUsage, and BackupSettingsFiles copies the settings XML into a Backup folder at most
 * once per process after a successful copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using LANRORIA.Logger;
using Microsoft.Rtc.Signaling;


namespace LANRORIA.Lync.OMSip2Lync.Helpers
{
    class Helper
    {
        /// <summary>
        /// Null until the first WriteOutput call creates it from Settings.Default.AppLogPath.
        /// </summary>
        internal static LANRORIALogger g_log;

        internal static void WriteOutput(object output)
        {
            // Basislogger ist kein Singleton --> globale g_log Variable
            if (g_log == null)
            {
                string logpath = Settings.Default.AppLogPath;
                g_log = new LANRORIALogger(LANRORIALogger.ExecutingAssembly, logpath, "omsip2lyncconfigurator");
            }

            // Any exception from the logger is swallowed so that logging cannot break the calling
            // operation.
            try
            {
                g_log.WriteOutput(output);
            }
            catch
            {
            }
        }


        internal static string MakeAddress(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            // A value already starting with sip: or tel:, in any letter case, is returned
            // unchanged. Otherwise '@' or ';' anywhere selects sip: first, so "+49;x" becomes
            // "sip:+49;x"; a leading '+' or a first character Char.IsNumber accepts gives tel:,
            // e.g. "0301234" becomes "tel:0301234"; everything else, such as "bob", becomes
            // "sip:bob".
            if (!s.ToLower().StartsWith("sip:") && !s.ToLower().StartsWith("tel:"))
            {
                if (s.Contains("@") || s.Contains(";"))
                {
                    return "sip:" + s;
                }
                else if (s.StartsWith("+"))
                {
                    return "tel:" + s;
                }
                else if (Char.IsNumber(s.ToCharArray()[0]))
                {
                    return "tel:" + s;
                }
                else
                {
                    return "sip:" + s;
                }
            }
            else
            {
                return s;
            }
        }

        internal static string GetShortendAddress(string arg_sSipUri)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(arg_sSipUri))
                {
                    // Lowercasing and trimming apply to the returned part as well, so a shortened
                    // result is lowercase while an input without sip: or tel: comes back
                    // untouched.
                    string uri = arg_sSipUri.ToLower().Trim();
                    if (uri.Contains("sip:"))
                    {
                        string[] split = { "sip:", ";", "@" };
                        string[] temp;
                        if (!string.IsNullOrEmpty(uri))
                        {
                            // Element 1 is the text between the prefix and the first ';' or '@':
                            // "sip:Bob@host;transport=tls" splits into "", "bob", "host",
                            // "transport=tls" and returns "bob".
                            temp = uri.Split(split, StringSplitOptions.None);
                            return temp[1];
                        }
                    }
                    else if (uri.Contains("tel:"))
                    {
                        string[] split = { "tel:", ";", "@" };
                        string[] temp;
                        if (!string.IsNullOrEmpty(uri))
                        {
                            // For "tel:+49301;ext=5" the parts are "", "+49301", "ext=5", giving
                            // "+49301".
                            temp = uri.Split(split, StringSplitOptions.None);
                            return temp[1];
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when the input is blank, has neither prefix, or an exception was swallowed;
            // the string is returned exactly as passed.
            return arg_sSipUri;
        }

        internal static string WithoutLeadingZeros(string s)
        {
            string result = s;
            // Strips every leading '0': "0049" becomes "49" and "000" becomes the empty string.
            while (result.StartsWith("0"))
            {
                result = result.Substring(1);
            }

            return result;
        }

        internal static X509Certificate2 GetLocalCertificate(string friendlyName)
        {
            Helper.WriteOutput("GetLocalCertificate(" + friendlyName + "): start");
            // The single-argument X509Store opens the personal (My) store of the local machine,
            // read-only.
            var machineStore = new X509Store(StoreLocation.LocalMachine);
            machineStore.Open(OpenFlags.ReadOnly);

            foreach (var cert in machineStore.Certificates)
            {
                Helper.WriteOutput("Found Certificate.FriendlyName: " + cert.FriendlyName);
                // The first certificate whose friendly name matches, ignoring case, and whose
                // validity window contains the current local time is returned; a matching but
                // expired or not-yet-valid one is logged and the search continues.
                if (cert.FriendlyName.Equals(friendlyName, StringComparison.OrdinalIgnoreCase))
                {
                    var expire = cert.NotAfter;
                    var notBegin = cert.NotBefore;
                    if ((DateTime.Now <= expire) && (DateTime.Now >= notBegin))
                    {
                        return cert;
                    }
                    else
                    {
                        Helper.WriteOutput("Certificate Date invalid ");
                    }
                }
                else
                {
                    Helper.WriteOutput("Found Certificate.FriendlyName '" + cert.FriendlyName + "' does not match: '" + friendlyName + "'");
                }
            }

            Helper.WriteOutput("PLEASE CHECK LOCAL CERTIFICATE STORE");

            // Null means no matching certificate is valid now; callers must handle it.
            return null;
        }

        /// <summary>
        /// Null until GetLicense receives a value from the matching cmdlet; afterwards it keeps the
        /// last value received.
        /// </summary>
        private static int? _licenseMaxUsers = null;
        private static bool? _licenseEnabled = null;
        private static bool? _licenseFree = null;
        private static DateTime? _licensenDateLimit = null;

        public static int? LicenseMaxUsers
        {
            get { return _licenseMaxUsers; }
            set
            {
                var current = _licenseMaxUsers;
                if (current == value) return;
                _licenseMaxUsers = value;
            }
        }

        public static bool? LicenseEnabled
        {
            get { return _licenseEnabled; }
            set
            {
                var current = _licenseEnabled;
                if (current == value) return;
                _licenseEnabled = value;
            }
        }

        public static bool? LicenseFree
        {
            get { return _licenseFree; }
            set
            {
                var current = _licenseFree;
                if (current == value) return;
                _licenseFree = value;
            }
        }

        public static DateTime? LicenseDateLimit
        {
            get { return _licensenDateLimit; }
            set
            {
                var current = _licensenDateLimit;
                if (current == value) return;
                _licensenDateLimit = value;
            }
        }

        static internal bool GetLicense(string zenriliaAddress)
        {
            object ret = null;
            string error = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("Identity", zenriliaAddress);

            // Errors from each cmdlet are ignored: a null result or an empty collection leaves the
            // property at its previous value, and the method returns true regardless.
            CmdletHelper.RunCmdlet(false, "Get-OmIsLicenseFree", parameters, out error, out ret);
            if (ret != null)
            {
                foreach (PSObject o in (Collection<PSObject>)ret)
                {
                    // Only the first result whose BaseObject unboxes to a value is used; the break
                    // skips any later results.
                    Nullable<bool> free = (Nullable<bool>)o.BaseObject;
                    if (free.HasValue)
                    {
                        LicenseFree = new Nullable<bool>(free.Value);
                        break;
                    }
                }
            }

            CmdletHelper.RunCmdlet(false, "Get-OmLicenseDateLimit", parameters, out error, out ret);
            if (ret != null)
            {
                foreach (PSObject o in (Collection<PSObject>)ret)
                {
                    Nullable<DateTime> dtDateLimit = (Nullable<DateTime>)o.BaseObject;
                    if (dtDateLimit.HasValue)
                    {
                        LicenseDateLimit = new Nullable<DateTime>(dtDateLimit.Value);
                        break;
                    }
                }
            }

            // Added after the first two calls, so Get-OmLicenseMaxUsers and Get-OmLicenseEnabled
            // receive both Identity and TagModuleCode while the earlier cmdlets receive only
            // Identity.
            parameters.Add("TagModuleCode", "57");
            CmdletHelper.RunCmdlet(false, "Get-OmLicenseMaxUsers", parameters, out error, out ret);
            if (ret != null)
            {
                foreach (PSObject o in (Collection<PSObject>)ret)
                {
                    Nullable<int> iMaxUsers = (Nullable<int>)o.BaseObject;
                    if (iMaxUsers.HasValue)
                    {
                        LicenseMaxUsers = new Nullable<int>(iMaxUsers.Value);
                        break;
                    }
                }
            }

            CmdletHelper.RunCmdlet(false, "Get-OmLicenseEnabled", parameters, out error, out ret);
            if (ret != null)
            {
                foreach (PSObject o in (Collection<PSObject>)ret)
                {
                    Nullable<bool> enabled = (Nullable<bool>)o.BaseObject;
                    if (enabled.HasValue)
                    {
                        LicenseEnabled = new Nullable<bool>(enabled.Value);
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Looks up the caller's USER-AGENT in Settings.SdpUsage (index per user agent, matched as
        /// a substring ignoring case) and returns the header that tells the outbound leg which SDP
        /// to use; null when there is no SDP or no entry matches.
        /// </summary>
        internal static SignalingHeader DetermineSDPToUse(string sdp, List<SignalingHeader> headers)
        {
            List<Settings.SDPUsageSetting> lstSdpUsage = Settings.Default.SdpUsage;
            if (string.IsNullOrEmpty(sdp) || lstSdpUsage == null || headers == null)
            {
                return null;
            }
            // Headers are scanned in order and, for each USER-AGENT header (name compared ignoring
            // case), the SdpUsage entries in list order; the first substring match returns at
            // once.
            foreach (SignalingHeader header in headers)
            {
                string sUserAgent = header.GetValue();
                if (string.Compare(header.Name, "USER-AGENT", true) != 0 || sUserAgent == null)
                {
                    continue;
                }
                foreach (Settings.SDPUsageSetting usage in lstSdpUsage)
                {
                    // Entries with an empty UserAgent are skipped because IndexOf with an empty
                    // string returns 0 and would match every agent.
                    if (!string.IsNullOrEmpty(usage.UserAgent) && sUserAgent.IndexOf(usage.UserAgent, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        WriteOutput("DetermineSDPToUse: user agent '" + sUserAgent + "' uses SDP " + usage.SDPIndex);
                        return new SignalingHeader("f-sdpToUse", usage.SDPIndex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Set on the first successful copy and then acts as a once-per-process marker: while it is
        /// non-empty, later calls return true without copying again.
        /// </summary>
        private static string g_sBackupPath = null;

        internal static bool BackupSettingsFiles()
        {
            try
            {
                // When the user settings file is missing nothing is copied and false is returned.
                if (File.Exists(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml")))
                {

                    if (String.IsNullOrEmpty(g_sBackupPath))
                    {
                        g_sBackupPath = Path.Combine(Settings.Default.AppDataPath, "Backup");
                        if (!Directory.Exists(g_sBackupPath))
                        {
                            Directory.CreateDirectory(g_sBackupPath);
                        }

                        // Copies are named with a yyyyMMddHHmmss timestamp and overwrite an
                        // existing file of the same name, so two backups within one second keep
                        // only the later one.
                        File.Copy(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), Path.Combine(g_sBackupPath, "omsip2lync.usersettings." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"), true);
                        // The default settings file is copied only when it exists; its absence
                        // does not fail the backup.
                        if (File.Exists(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml")))
                        {
                            File.Copy(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), Path.Combine(g_sBackupPath, "omsip2lync.defaultusersettings." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"), true);
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteOutput(ex);
                // Clearing the marker lets the next call retry the whole backup after a failure.
                g_sBackupPath = null;
            }
            return false;
        }
    }
}
