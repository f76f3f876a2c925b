/*
 * Keeps the program's configuration as named values under one HKLM registry key, read lazily and
 * cached per name in a dictionary, and written back all at once by Save. Typed properties read
 * through the two-argument indexer. That indexer loads a value on first use via LoadSimple, caches
 * it (or the supplied default) and returns the default whenever the cached entry is null. Setters
 * go through the one-argument indexer, which only updates the cache and raises change events once
 * loading has happened. A separate SdpUsage subkey holds user-agent to SDP index pairs as a list
 * of SDPUsageSetting objects. Some host and registrar values are derived on first read from the
 * local host name or a DNS SRV lookup in the computer's domain, and a FileSystemWatcher on the
 * data folder forwards changes to matching user-settings files through UserSettingsChanged.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Net;
using System.Net.Sockets;
using DnDns.Enums;
using DnDns.Query;
using DnDns.Records;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;

namespace LANRORIA.Lync.OMSip2Lync.Helpers
{
    /// <summary>
    /// Usually reached through Default; Dispose only stops the file watcher that
    /// StartUserSettingsChangeNotification may have started, and cached settings are not written
    /// out by it.
    /// </summary>
    [Serializable()]
    public sealed class Settings : System.IDisposable
    {
        /// <summary>
        /// One pair from the SdpUsage subkey: the user agent is the registry value name and the
        /// index is that value's data as text. Save writes a pair back only when both parts are
        /// non-blank.
        /// </summary>
        [Serializable()]
        public sealed class SDPUsageSetting : System.IDisposable, INotifyPropertyChanged
        {
            string m_sUserAgent;
            string m_sSDPIndex;

            public string UserAgent
            {
                get { return m_sUserAgent; }
                set
                {
                    // String inequality compares content, so assigning the same text again raises
                    // no PropertyChanged.
                    if (value != m_sUserAgent)
                    {
                        m_sUserAgent = value;
                        OnPropertyChanged("UserAgent");
                    }
                }
            }
            public string SDPIndex
            {
                get { return m_sSDPIndex; }
                set
                {
                    if (value != m_sSDPIndex)
                    {
                        m_sSDPIndex = value;
                        OnPropertyChanged("SDPIndex");
                    }
                }
            }

            public SDPUsageSetting()
            {
            }
            public void Dispose()
            {
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        #region static part
        /// <summary>
        /// Backing field for the shared instance that Default creates on first access.
        /// </summary>
        private static Settings defaultInstance;

        #endregion

        #region define events
        /// <summary>
        /// Delegate shapes for the internal load, save and change events; the constructor attaches
        /// a handler to the first four, so those events are non-null from construction on.
        /// </summary>
        internal delegate void SettingChangingDelegate(Object sender, SettingChangingEventArgs e);
        internal delegate void SettingsSavingDelegate(Object sender, CancelEventArgs e);
        internal delegate void SettingsLoadedDelegate(Object sender, SettingsLoadedEventArgs e);
        internal delegate void PropertyChangedDelegate(Object sender, PropertyChangedEventArgs e);

        internal event SettingChangingDelegate SettingChanging;

        internal event SettingsSavingDelegate SettingsSaving;

        internal event SettingsLoadedDelegate SettingsLoaded;

        internal event PropertyChangedDelegate PropertyChanged;

        /// <summary>
        /// UserSettingsChanged carries only the sender, not the name of the file that changed.
        /// </summary>
        internal delegate void UserSettingChangedDelegate(Object sender);
        internal event UserSettingChangedDelegate UserSettingsChanged;
        #endregion

        /// <summary>
        /// Cache keyed by registry value name. It holds what LoadSimple returned on the first read
        /// (registry data or the default passed then) or what a setter stored. A null entry makes
        /// reads return their default and makes Save delete that registry value. Save writes every
        /// entry, so defaults cached by reads are persisted as well.
        /// </summary>
        private Dictionary<string, Object> m_dicSettings = new Dictionary<string, Object>();

        internal Settings()
        {
            // These handlers do nothing; attaching them means the indexer setter raises
            // SettingChanging and PropertyChanged whenever m_bLoaded is true, without depending on
            // outside subscribers.
            SettingChanging += new SettingChangingDelegate(this.SettingChangingEventHandler);
            SettingsSaving += new SettingsSavingDelegate(this.SettingsSavingEventHandler);
            SettingsLoaded += new SettingsLoadedDelegate(this.SettingsLoadedEventHandler);
            PropertyChanged += new PropertyChangedDelegate(this.PropertyChangedEventHandler);
        }

        /// <summary>
        /// Creates the shared instance on first access and returns that same object afterwards;
        /// because the constructor is internal, other instances can still be built within the
        /// assembly.
        /// </summary>
        internal static Settings Default
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new Settings();
                }

                return defaultInstance;
            }
        }

        /// <summary>
        /// Reload only reruns Load; it clears neither m_dicSettings nor m_lstSdpUsage, so values
        /// already cached are not read from the registry again.
        /// </summary>
        internal void Reload()
        {
            Load();
        }

        /// <summary>
        /// Reads one value straight from the registry, bypassing the cache. An empty name, a
        /// missing key or any registry error yields defaultvalue, and GetValue yields it for a
        /// missing value. The registry key opened here is not disposed.
        /// </summary>
        private Object LoadSimple(string sRegKeyName, Object defaultvalue)
        {
            if (string.IsNullOrEmpty(sRegKeyName))
            {
                return defaultvalue;
            }

            Object value = null;
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(sHklmKeyZenrilia2Lync);
                if (rk != null)
                {
                    value = rk.GetValue(sRegKeyName, defaultvalue);
                    // The bool test looks at the default's type, not the stored data. Only the
                    // texts "0" and "1" that Save writes are recognised; a DWORD 1 also matches
                    // because its ToString is "1", while "true" or "2" come back as the default.
                    if (defaultvalue is bool)
                    {
                        if (value.ToString().CompareTo("0") == 0)
                        {
                            return false;
                        }
                        else if (value.ToString().CompareTo("1") == 0)
                        {
                            return true;
                        }
                        return defaultvalue;
                    }

                    // Non-bool data is returned as the registry type gives it, for example a
                    // string for REG_SZ or an int for a DWORD; the typed properties convert it
                    // with Convert.
                    return value;
                }
                else
                {
                    if ((rk == null) || (value == null))
                    {
                        return defaultvalue;
                    }
                }
            }
            catch
            {
            }
            return defaultvalue;
        }

        /// <summary>
        /// Relative HKLM path shared by LoadSimple, SdpUsage and Save; Save opens it with
        /// CreateSubKey, which needs write access to that hive.
        /// </summary>
        private const string sHklmKeyZenrilia2Lync = "Software\\Priroza\\Lync\\OMSip2Lync";

        /// <summary>
        /// Sets m_bLoaded before raising SettingsLoaded, so handlers that read through the indexer
        /// do not start Load again, and m_bLoading blocks re-entry for the duration. It then reads
        /// SdpUsage to fill the SDP list. If a handler throws, m_bLoaded is reset and the next
        /// indexer read retries.
        /// </summary>
        internal void Load()
        {
            m_bLoading = true;
            try
            {
                m_bLoaded = true;
                if (SettingsLoaded != null)
                {
                    // SettingsLoaded is raised with null event args, so handlers must not use e.
                    SettingsLoaded(this, null);
                }

                // Reading the property is what fills m_lstSdpUsage; the local variable itself is
                // not used further.
                List<SDPUsageSetting> lstSdpUsage = SdpUsage;
            }
            catch
            {
                m_bLoaded = false; // Faild To Load last configurator configuration
            }
            m_bLoading = false;
        }
        /// <summary>
        /// Raises SettingsSaving first, then writes every cached entry to the HKLM key, creating
        /// the key if it is missing. The CancelEventArgs is not inspected afterwards, so setting
        /// Cancel does not stop the write. Any registry exception is swallowed and clears
        /// m_bLoaded, which makes the next indexer read run Load again.
        /// </summary>
        internal void Save()
        {
            if (SettingsSaving != null)
            {
                SettingsSaving(this, new CancelEventArgs());
            }

            try
            {
                using(RegistryKey rk = Registry.LocalMachine.CreateSubKey(sHklmKeyZenrilia2Lync))
                {
                    if (rk != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in m_dicSettings)
                        {
                            if (!string.IsNullOrEmpty(kvp.Key))
                            {
                                // A null entry removes the registry value; the empty catch covers
                                // a value that does not exist.
                                if (kvp.Value == null)
                                {
                                    try
                                    {
                                        rk.DeleteValue(kvp.Key);
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Every type is stored as REG_SZ text. GatewayPort read with
                                    // no registry value caches the int 5061, which is saved as
                                    // "5061" and read back later by Convert.ToInt32 as 5061.
                                    if (kvp.Value is string)
                                    {
                                        rk.SetValue(kvp.Key, kvp.Value);
                                    }
                                    else if (kvp.Value is bool)
                                    {
                                        // "1" and "0" are the only texts LoadSimple turns back
                                        // into a bool.
                                        rk.SetValue(kvp.Key, ((bool)kvp.Value) ? "1" : "0");
                                    }
                                    else if (kvp.Value is int)
                                    {
                                        rk.SetValue(kvp.Key, kvp.Value.ToString());
                                    }
                                    else if (kvp.Value is StringCollection)
                                    {
                                        // Entries are joined with commas, so {"a", "b"} is stored
                                        // as "a,b"; LoadSimple does not split it again, so a later
                                        // read returns the joined string.
                                        string[] asValues = new string[(kvp.Value as StringCollection).Count];
                                        (kvp.Value as StringCollection).CopyTo(asValues, 0);
                                        string s = String.Join(",", asValues);
                                        rk.SetValue(kvp.Key, s);
                                    }
                                    else
                                    {
                                        rk.SetValue(kvp.Key, kvp.Value.ToString());
                                    }
                                }
                            }
                        }

                        // The subkey is replaced as a whole: it is deleted (false means no error
                        // if it is absent) and rebuilt from m_lstSdpUsage, so pairs removed from
                        // the list disappear. A null list leaves the subkey deleted.
                        rk.DeleteSubKey("SdpUsage",false);
                        if (m_lstSdpUsage != null)
                        {
                            using (RegistryKey rkSdpUsage = rk.CreateSubKey("SdpUsage"))
                            {
                                if (rkSdpUsage != null)
                                {
                                    foreach (SDPUsageSetting sdp in m_lstSdpUsage)
                                    {
                                        // Blank pairs are dropped. A user agent repeated in the
                                        // list overwrites the earlier registry value, so the last
                                        // pair with that user agent wins.
                                        if (!string.IsNullOrWhiteSpace(sdp.UserAgent) && !string.IsNullOrWhiteSpace(sdp.SDPIndex))
                                        {
                                            rkSdpUsage.SetValue(sdp.UserAgent, sdp.SDPIndex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                m_bLoaded = false;
            }
        }

        /// <summary>
        /// Empty handlers attached in the constructor.
        /// </summary>
        private void PropertyChangedEventHandler(Object sender, PropertyChangedEventArgs e)
        {
        }

        private void SettingsLoadedEventHandler(Object sender, SettingsLoadedEventArgs e)
        {
        }

        private void SettingChangingEventHandler(Object sender, SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(Object sender, CancelEventArgs e)
        {
        }

        private static bool bIs64Initialized = false;
        private static bool bIs64Bit = false;
        private static bool Is64Bit
        {
            get                
            {
                if(!bIs64Initialized)
                {
                    bIs64Initialized = true;
                    if (Marshal.SizeOf(typeof(IntPtr)) == 4)
                    {
                        bIs64Bit = false;
                    }
                    else if (Marshal.SizeOf(typeof(IntPtr)) == 8)
                    {
                        bIs64Bit = true;
                    }
                }
                return bIs64Bit;
            }
        }

        /// <summary>
        /// m_bLoaded gates Load in the indexer getter and event raising in the setter; it is
        /// cleared by a failed Load or Save. m_bLoading stops Load from being re-entered through
        /// the indexer while it runs.
        /// </summary>
        private bool m_bLoaded = false;
        private bool m_bLoading = false;

        /// <summary>
        /// Cached SDP list; it is internal, so other code can replace it directly without the
        /// property.
        /// </summary>
        internal List<SDPUsageSetting> m_lstSdpUsage=null;
        internal List<SDPUsageSetting> SdpUsage
        {
            // Reads the registry only while the list is null. If the key, the subkey or any values
            // are missing, the list stays null, the getter returns null and the read is repeated
            // on every later call, so callers must handle null. Registry errors are swallowed the
            // same way.
            get
            {
                if (m_lstSdpUsage == null)
                {
                    Object value = null;
                    try
                    {
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(sHklmKeyZenrilia2Lync))
                        {
                            if (rk != null)
                            {
                                using (RegistryKey rkSdpUsage = rk.OpenSubKey("SdpUsage"))
                                {
                                    if(rkSdpUsage != null)
                                    {
                                        string[] asUserAgent = rkSdpUsage.GetValueNames();
                                        if (asUserAgent.Length != 0)
                                        {
                                            m_lstSdpUsage = new List<SDPUsageSetting>();
                                            foreach (string sUserAgent in asUserAgent)
                                            {
                                                // Data is turned into text with ToString, so a DWORD
                                                // 3 becomes index "3"; values whose data comes back
                                                // null are skipped.
                                                value = rkSdpUsage.GetValue(sUserAgent, null);
                                                if (value != null)
                                                {
                                                    m_lstSdpUsage.Add(new SDPUsageSetting() { UserAgent=sUserAgent,SDPIndex=value.ToString() });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                return m_lstSdpUsage;
            }
            set
            {
                // Replaces the list without raising events; the change reaches the registry only
                // when Save runs.
                m_lstSdpUsage = value;
            }
        }

        /// <summary>
        /// Typed properties share one shape: the getter reads through the two-argument indexer with
        /// a fixed default and converts the result, and the setter stores into the cache. Whatever
        /// the first read returns, the default included, stays cached, so later reads ignore a
        /// different default.
        /// </summary>
        internal int GatewayPort
        {
            get
            {
                return Convert.ToInt32(this["GatewayPort", 5061]);
            }
            set
            {
                this["GatewayPort"] = value;
            }
        }

        internal string GatewayFqdn
        {
            get
            {
                // With a null default and no registry value, Convert.ToString of a null object
                // gives an empty string, so an unset value reads as "" rather than null.
                return Convert.ToString(this["GatewayFqdn", null]);
            }
            set
            {
                this["GatewayFqdn"] = value;
            }
        }

        internal int TrustedAppPort
        {
            get
            {
                return Convert.ToInt32(this["TrustedAppPort", 8000]);
            }
            set
            {
                this["TrustedAppPort"] = value;
            }
        }

        internal string PresenceBusyCalledPartyNumber
        {
            get
            {
                // Each code string below is returned as stored or, when the registry value is
                // absent, as the literal default shown; no format check is done.
                return Convert.ToString(this["PresenceBusyCalledPartyNumber", (string)"*14"]);
            }
            set
            {
                this["PresenceBusyCalledPartyNumber"] = value;
            }
        }

        internal string PresenceAvailCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceAvailCalledPartyNumber", (string)"*11"]);
            }
            set
            {
                this["PresenceAvailCalledPartyNumber"] = value;
            }
        }

        internal string PresenceDndCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceDndCalledPartyNumber", (string)"*15"]);
            }
            set
            {
                this["PresenceDndCalledPartyNumber"] = value;
            }
        }

        internal string PresenceAwayCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceAwayCalledPartyNumber", (string)"*12"]);
            }
            set
            {
                this["PresenceAwayCalledPartyNumber"] = value;
            }
        }

        internal string PresenceBrbCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceBrbCalledPartyNumber", (string)"*13"]);
            }
            set
            {
                this["PresenceBrbCalledPartyNumber"] = value;
            }
        }

        internal string PresenceOfflineCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceOfflineCalledPartyNumber", (string)"*16"]);
            }
            set
            {
                this["PresenceOfflineCalledPartyNumber"] = value;
            }
        }

        internal string PresenceResetCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["PresenceResetCalledPartyNumber", (string)"*10"]);
            }
            set
            {
                this["PresenceResetCalledPartyNumber"] = value;
            }
        }
        internal string ForwardCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["ForwardCalledPartyNumber", (string)"*21"]);
            }
            set
            {
                this["ForwardCalledPartyNumber"] = value;
            }
        }
        internal string SimRingCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["SimRingCalledPartyNumber", (string)"*22"]);
            }
            set
            {
                this["SimRingCalledPartyNumber"] = value;
            }
        }
        internal string DisableForwardCalledPartyNumber
        {
            get
            {
                return Convert.ToString(this["DisableForwardCalledPartyNumber", (string)"*20"]);
            }
            set
            {
                this["DisableForwardCalledPartyNumber"] = value;
            }
        }
        internal string ForwardCalledPartyNumberReplaceLeadiongZero
        {
            get
            {
                // The registry value name must match this string character for character; existing
                // data is found only under this exact name.
                return Convert.ToString(this["ForwardCalledPartyNumberReplaceLeadiongZero", (string)"+49"]);
            }
            set
            {
                this["ForwardCalledPartyNumberReplaceLeadiongZero"] = value;
            }
        }

        internal bool PresenceShowUnregisteredPhonesAsOffline
        {
            get
            {
                // Bools come back through LoadSimple's "0"/"1" rule; any other stored text gives
                // the default, so "yes" reads as false here.
                return Convert.ToBoolean(this["PresenceShowUnregisteredPhonesAsOffline", false]);
            }
            set
            {
                this["PresenceShowUnregisteredPhonesAsOffline"] = value;
            }
        }

        internal bool ConnectionContextLync2Gateway
        {
            get
            {
                return Convert.ToBoolean(this["ConnectionContextLync2Gateway", false]);
            }
            set
            {
                this["ConnectionContextLync2Gateway"] = value;
            }
        }

        internal bool ConnectionContextGateway2Lync
        {
            get
            {
                // With a default of true, a missing value or unrecognised text reads as true; only
                // a stored "0" turns it off.
                return Convert.ToBoolean(this["ConnectionContextGateway2Lync", true]);
            }
            set
            {
                this["ConnectionContextGateway2Lync"] = value;
            }
        }

        internal bool UseGatewayEndpointProxy
        {
            get
            {
                return Convert.ToBoolean(this["UseGatewayEndpointProxy", true]);
            }
            set
            {
                this["UseGatewayEndpointProxy"] = value;
            }
        }

        internal bool UcmaEarlyMediaEnabled
        {
            get
            {
                return Convert.ToBoolean(this["UcmaEarlyMediaEnabled", false]);
            }
            set
            {
                this["UcmaEarlyMediaEnabled"] = value;
            }
        }

        /// <summary>
        /// Zero means the port has not been resolved yet; any nonzero value sends later reads to
        /// the cached branch.
        /// </summary>
        private int m_RegistrarPort = 0;
        internal int RegistrarPort
        {
            // On first read a configured value wins; otherwise the port starts at 5061 and is
            // replaced by the port of the lowest-priority _sipinternaltls._tcp SRV record in the
            // computer's domain. The result is stored through the setter, so later reads use the
            // cache and Save persists it.
            get
            {
                if (m_RegistrarPort == 0)
                { 
                    try
                    {
                        // The null default means a missing registry value is cached as null, and
                        // ?? then supplies 5061.
                        object oRegPort = this["RegistrarPort", null];
                        m_RegistrarPort = Convert.ToInt32(oRegPort ?? 5061);
                        // optimize DNS query
                        try
                        {
                            // GetComputerDomain throws when the machine is not joined to a domain;
                            // the inner catch keeps the port chosen so far.
                            Domain currentDomain = Domain.GetComputerDomain();
                            // create request
                            DnsQueryRequest request = new DnsQueryRequest();
                            // resolve param can be
                            // domain,uri,ipaddress
                            DnsQueryResponse response = request.Resolve("_sipinternaltls._tcp." + currentDomain.Name, NsType.SRV, NsClass.ANY, ProtocolType.Tcp);
                            if (response.RCode == RCode.NoError)
                            {
                                // Code to work with response
                                int iMinPriority = UInt16.MaxValue;
                                // With <=, the last record wins among equal priorities. For
                                // answers (priority 10, port 5061) then (priority 0, port 5062),
                                // the first sets the minimum to 10 and the port to 5061, and the
                                // second, since 0 <= 10, sets 5062. A configured port overrides
                                // every SRV port via ??.
                                foreach (IDnsRecord rec in response.Answers)
                                {
                                    if (rec is SrvRecord)
                                    {
                                        SrvRecord res = rec as SrvRecord;
                                        if (res != null)
                                        {
                                            if (res.Priority <= iMinPriority)
                                            {
                                                iMinPriority = res.Priority;
                                                m_RegistrarPort = Convert.ToInt32(oRegPort ?? res.Port);
                                                // Writing through the setter puts the port in the
                                                // cache and raises SettingChanging and
                                                // PropertyChanged if the settings are loaded.
                                                RegistrarPort = m_RegistrarPort;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        return m_RegistrarPort;
                    }
                    catch
                    {
                        m_RegistrarPort = Convert.ToInt32(this["RegistrarPort", 5061]);
                        return m_RegistrarPort;
                    }
                }
                else
                {
                    // After resolution, reads come from the cache and fall back to the resolved
                    // port when the entry is null.
                    return Convert.ToInt32(this["RegistrarPort", m_RegistrarPort]);
                }
            }
            set
            {
                this["RegistrarPort"] = value;
            }
        }

        private string m_ApplicationID;
        internal string ApplicationID
        {
            // On first read the local host name is resolved through DNS and prefixed with the
            // literal shown to form the default, so a host resolving to srv1.example.com yields
            // that prefix followed by srv1.example.com. The lookup runs even when the registry has
            // a value, and a resolution failure throws out of the getter.
            get
            {
                if (m_ApplicationID == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_ApplicationID = Convert.ToString(this["ApplicationID", (string)"sip2lync." + host.HostName]);
                    return m_ApplicationID;
                }
                else
                {
                    return Convert.ToString(this["ApplicationID", m_ApplicationID]);
                }
            }
            set
            {
                this["ApplicationID"] = value;
            }
        }

        private string m_ApplicationPoolID;
        internal string ApplicationPoolID
        {
            // Same first-read pattern as ApplicationID, but the default is the resolved host name
            // with no prefix.
            get
            {
                if (m_ApplicationPoolID == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_ApplicationPoolID = Convert.ToString(this["ApplicationPoolID", (string)host.HostName]);
                    return m_ApplicationPoolID;
                }
                else
                {
                    return Convert.ToString(this["ApplicationPoolID", m_ApplicationPoolID]);
                }
            }
            set
            {
                this["ApplicationPoolID"] = value;
            }
        }


        private string m_TrustedAppComputerFQDN;
        internal string TrustedAppComputerFQDN
        {
            // Same first-read pattern: the resolved local host name is the default unless the
            // registry supplies a value.
            get
            {
                if (m_TrustedAppComputerFQDN == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_TrustedAppComputerFQDN = Convert.ToString(this["TrustedAppComputerFQDN", (string)host.HostName]);
                    return m_TrustedAppComputerFQDN;
                }
                else
                {
                    return Convert.ToString(this["TrustedAppComputerFQDN", m_TrustedAppComputerFQDN]);
                }
            }
            set
            {
                this["TrustedAppComputerFQDN"] = value;
            }
        }

        internal string TrustedAppComputerGRUU
        {
            get
            {
                // There is no derived default, so an unset value reads as an empty string.
                return Convert.ToString(this["TrustedAppComputerGRUU", null]);
            }
            set
            {
                this["TrustedAppComputerGRUU"] = value;
            }
        }

        private string m_CertificateFriendlyName;
        internal string CertificateFriendlyName
        {
            // Unlike its siblings, the first read also writes the value back through the setter,
            // so it raises change events when the settings are loaded.
            get
            {
                if (m_CertificateFriendlyName == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_CertificateFriendlyName = Convert.ToString(this["CertificateFriendlyName", (string)host.HostName]);
                    CertificateFriendlyName = m_CertificateFriendlyName;
                    return m_CertificateFriendlyName;
                }
                else
                {
                    return Convert.ToString(this["CertificateFriendlyName", m_CertificateFriendlyName]);
                }
            }
            set
            {
                this["CertificateFriendlyName"] = value;
            }
        }

        internal bool CryptedGateway
        {
            get
            {
                return Convert.ToBoolean(this["CryptedGateway", true]);
            }
            set
            {
                this["CryptedGateway"] = value;
            }
        }

        internal string TrustedAppEpOwnerURI
        {
            get
            {
                return Convert.ToString(this["TrustedAppEpOwnerURI", (string)"sip:ucma3@vendor.example"]);
            }
            set
            {
                this["TrustedAppEpOwnerURI"] = value;
            }
        }

        private string m_RegistrarFQDN;
        internal string RegistrarFQDN
        {
            // Resolves like RegistrarPort, but takes the SRV target host name. Convert.ToString
            // turns an unset value into "", so the field is non-null after the first read and the
            // lookup is never repeated. Unlike RegistrarPort, a domain or DNS failure goes to the
            // outer catch.
            get
            {
                if (m_RegistrarFQDN == null)
                {
                    try
                    {
                        object oRegFqdn = this["RegistrarFQDN", null];
                        m_RegistrarFQDN = Convert.ToString(oRegFqdn);
                        // optimize DNS query
                        Domain currentDomain = Domain.GetComputerDomain();
                        // create request
                        DnsQueryRequest request = new DnsQueryRequest();
                        // resolve param can be
                        // domain,uri,ipaddress
                        DnsQueryResponse response = request.Resolve("_sipinternaltls._tcp." + currentDomain.Name, NsType.SRV, NsClass.ANY, ProtocolType.Tcp);
                        if (response.RCode == RCode.NoError)
                        {
                            // Code to work with response
                            int iMinPriority = UInt16.MaxValue;
                            foreach (IDnsRecord rec in response.Answers)
                            {
                                if (rec is SrvRecord)
                                {
                                    SrvRecord res = rec as SrvRecord;
                                    if (res != null)
                                    {
                                        if (res.Priority <= iMinPriority)
                                        {
                                            iMinPriority = res.Priority;
                                            m_RegistrarFQDN = Convert.ToString(oRegFqdn ?? res.HostName);
                                            // SRV targets can end with the root dot;
                                            // "pool.example.com." becomes "pool.example.com", and
                                            // several trailing dots are all removed.
                                            while (m_RegistrarFQDN.EndsWith("."))
                                            {
                                                m_RegistrarFQDN = m_RegistrarFQDN.Substring(0, m_RegistrarFQDN.Length - 1);
                                            }
                                            RegistrarFQDN = m_RegistrarFQDN;
                                        }
                                    }
                                }
                            }
                        }
                        return m_RegistrarFQDN;
                    }
                    catch
                    {
                        // On failure, the configured value is used, or "" when none is set.
                        m_RegistrarFQDN = Convert.ToString(this["RegistrarFQDN", null]);
                        return m_RegistrarFQDN;
                    }
                }
                else
                {
                    return Convert.ToString(this["RegistrarFQDN", m_RegistrarFQDN]);
                }
            }
            set
            {
                this["RegistrarFQDN"] = value;
            }
        }


        /// <summary>
        /// The default is ProgramData\lanroria\OMSip2Lync\Data. The folder is created on every read
        /// if it is missing, so a configured path that cannot be created throws from the getter.
        /// </summary>
        internal string AppDataPath
        {
            // Reading the property can therefore create folders as a side effect.
            get
            {
                string sBasepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                sBasepath += @"\lanroria\OMSip2Lync\Data";                
                string sAppDataPath=Convert.ToString(this["AppDataPath", (string)sBasepath]);
                if(!Directory.Exists(sAppDataPath))
                {
                    Directory.CreateDirectory(sAppDataPath);
                }
                return sAppDataPath;
            }
            set
            {
                this["AppDataPath"] = value;
            }
        }

        internal string AppLogPath
        {
            // The same as AppDataPath but with a Log folder: a missing folder is created on every
            // read, so a path that cannot be created throws from the getter.
            get
            {
                string sBasepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                sBasepath += @"\lanroria\OMSip2Lync\Log";
                string sAppLogPath = Convert.ToString(this["AppLogPath", (string)sBasepath]);
                if (!Directory.Exists(sAppLogPath))
                {
                    Directory.CreateDirectory(sAppLogPath);
                }
                return sAppLogPath;
            }
            set
            {
                this["AppLogPath"] = value;
            }
        }

        internal bool ImpersonateBrowserUserForCmdLets
        {
            get
            {
                return Convert.ToBoolean(this["ImpersonateBrowserUserForCmdLets", false]);
            }
            set
            {
                this["ImpersonateBrowserUserForCmdLets"] = value;                            
            }
        }

        private string m_ApplicationPlatformName;
        internal string ApplicationPlatformName
        {
            // Same first-read pattern as ApplicationID, with its own literal prefix in front of
            // the resolved host name.
            get
            {
                if (m_ApplicationPlatformName == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_ApplicationPlatformName = Convert.ToString(this["ApplicationPlatformName", (string)"sip2lyncplatform." + host.HostName]);
                    return m_ApplicationPlatformName;
                }
                else
                {
                    return Convert.ToString(this["ApplicationPlatformName", m_ApplicationPlatformName]);
                }
            }
            set
            {
                this["ApplicationPlatformName"] = value;
            }
        }

        private string m_ApplicationLocalhostFqdn;
        internal string ApplicationLocalhostFqdn
        {
            // Same first-read pattern as ApplicationPoolID: the resolved local host name is the
            // default.
            get
            {
                if (m_ApplicationLocalhostFqdn == null)
                {
                    IPHostEntry host;
                    host = Dns.GetHostEntry(Dns.GetHostName());
                    m_ApplicationLocalhostFqdn = Convert.ToString(this["ApplicationLocalhostFqdn", (string)host.HostName]);
                    return m_ApplicationLocalhostFqdn;
                }
                else
                {
                    return Convert.ToString(this["ApplicationLocalhostFqdn", m_ApplicationLocalhostFqdn]);
                }
            }
            set
            {
                this["ApplicationLocalhostFqdn"] = value;
            }
        }

        internal int WebServerPort
        {
            get
            {
                return Convert.ToInt32(this["WebServerPort", 8008]);
            }
            set
            {
                this["WebServerPort"] = value;
            }
        }

        /// <summary>
        /// Exists from StartUserSettingsChangeNotification until StopUserSettingsChangeNotification
        /// or Dispose.
        /// </summary>
        FileSystemWatcher m_fswUserSettings = null;

        /// <summary>
        /// Reuses an existing watcher, switching events off while it is reconfigured. The path
        /// comes from AppDataPath, which creates the folder first; FileSystemWatcher.Path rejects a
        /// directory that does not exist.
        /// </summary>
        internal void StartUserSettingsChangeNotification()
        {
            if (m_fswUserSettings == null)
            {
                m_fswUserSettings = new FileSystemWatcher();
            }

            if (m_fswUserSettings.EnableRaisingEvents)
            {
                m_fswUserSettings.EnableRaisingEvents = false;
            }

            m_fswUserSettings.Path = AppDataPath;
            // The pattern matches omsip2lync.usersettings.xml as well as names with any text
            // before usersettings.xml. Only Changed is wired, so Created and Renamed events are
            // not forwarded.
            m_fswUserSettings.Filter = "omsip2lync.*usersettings.xml";
            m_fswUserSettings.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            m_fswUserSettings.Changed += new FileSystemEventHandler(UserSettings_Changed);
            m_fswUserSettings.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Does nothing when no watcher exists; otherwise it disposes the watcher and clears the
        /// field, so the next Start builds a new one.
        /// </summary>
        internal void StopUserSettingsChangeNotification()
        {
            if (m_fswUserSettings != null)
            {
                if (m_fswUserSettings.EnableRaisingEvents)
                {
                    m_fswUserSettings.EnableRaisingEvents = false;
                }
                m_fswUserSettings.Dispose();
                m_fswUserSettings = null;
            }
        }

        /// <summary>
        /// FileSystemWatcher raises this on a thread-pool thread, and one save can produce more
        /// than one event, so subscribers may be called several times.
        /// </summary>
        void UserSettings_Changed(object sender, FileSystemEventArgs e)
        {
            if (UserSettingsChanged != null)
            {
                UserSettingsChanged(this);
            }
        }

        internal object this[string settingname, object defaultvalue]
        {
            // The first read of any name runs Load if it has not run and is not running. A name
            // not yet cached is read once through LoadSimple and cached even when the result is
            // the default, so the registry is not consulted again for it until Save or a new
            // instance.
            get
            {
                if (!m_bLoaded && !m_bLoading)
                {
                    Load();
                }

                if (m_dicSettings.ContainsKey(settingname))
                {
                    // Null can be stored by a setter, or cached from a null default on first read;
                    // both cases return the caller's default without rereading the registry.
                    if (m_dicSettings[settingname] == null)
                    {
                        return defaultvalue; // m_dicSettings[settingname] is null;
                    }
                    else
                    {
                        return m_dicSettings[settingname];
                    }
                }
                else
                {
                    m_dicSettings[settingname] = LoadSimple(settingname, defaultvalue);
                    if (m_dicSettings[settingname] == null)
                    {
                        return defaultvalue; // is null;
                    }
                    else
                    {
                        return m_dicSettings[settingname];
                    }
                }
            }
        }

        internal object this[string settingname]
        {
            // Only updates the cache; nothing reaches the registry until Save, and a null value
            // marks the registry value for deletion there. Events are raised only while m_bLoaded
            // is true, so none are raised before the first Load or after a failed Save.
            set
            {
                if (SettingChanging != null)
                {
                    if (m_bLoaded)
                    {
                        // Passes the name, this type's full name, the name again, the new value
                        // and a cancel flag of false; the value is stored afterwards whatever
                        // handlers do with Cancel.
                        SettingChanging(this, new SettingChangingEventArgs(settingname, this.GetType().ToString(), settingname, value, false));
                    }
                }

                m_dicSettings[settingname] = value;
                if (PropertyChanged != null)
                {
                    if (m_bLoaded)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(settingname));
                    }
                }
            }
        }
        public void Dispose()
        {
            // Only stops the file watcher; cached values that were not saved are lost.
            StopUserSettingsChangeNotification();
        }

    }
}
