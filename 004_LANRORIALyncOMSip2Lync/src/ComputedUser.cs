/*
 * Wraps a stored User so that each read gives the effective value, looked up against
 * DefaultUser.GlobalDefaultUserSettings on every get, while each setter stores the raw form, so
 * the saved XML keeps "<default>" and the address codes. GetEndpointLync must run before
 * EndpointLync and Presence are non-null. It establishes the endpoint once, builds the
 * PresenceSwitcher and subscribes to the user's own presence. From then on, the notification
 * handler rewrites PresenceInfo, except while Presence asks for changes to be skipped.
 */
using System;
using System.Xml.Serialization;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

namespace LANRORIA.Lync.OMSip2Lync
{
    /// <summary>
    /// A user as the service runs it: every setting stored as "&lt;default&gt;" reads as the value of
    /// DefaultUser.GlobalDefaultUserSettings, the addresses with their codes resolved, and the user's Lync endpoint and presence are kept
    /// here. The runtime members are not serialized.
    /// </summary>
    [Serializable]
    public class ComputedUser : User
    {
        private const string c_sDefault = "<default>";

        internal ComputedUser(string id) : base(id)
        {
        }

        public ComputedUser(User usr) : base(usr)
        {
        }

        /// <summary>
        /// The global default's value when the own value is "&lt;default&gt;".
        /// </summary>
        private static string Resolve(string own, Func<User, string> global)
        {
            // The match is exact and case-sensitive, and null is returned as is. Example:
            // base.ServerPort "<default>" with a global ServerPort of "5061" reads as "5061",
            // while an own value of "5060" stays "5060".
            return own == c_sDefault ? global(DefaultUser.GlobalDefaultUserSettings) : own;
        }

        /// <summary>
        /// An address as the configurator stores it, [&lt;prefix&gt;]value-or-&lt;empty&gt;[&lt;postfix&gt;],
        /// with the global default's prefix and postfix and "&lt;empty&gt;" as nothing.
        /// </summary>
        private static string ResolveCodes(string own, string prefix, string postfix)
        {
            // The codes are replaced in turn. Example: prefix "sip:" and postfix "@x" turn
            // "<prefix>1234<postfix>" into "sip:1234@x", and "<prefix><empty><postfix>" into
            // "sip:@x".
            return own == null ? null : own.Replace("<prefix>", prefix).Replace("<postfix>", postfix).Replace("<empty>", "");
        }

        /// <summary>
        /// The three address properties go through ResolveCodes, not Resolve, so a literal
        /// "&lt;default&gt;" in an address is returned unchanged.
        /// </summary>
        public override string Uri { get { DefaultUser d = DefaultUser.GlobalDefaultUserSettings; return ResolveCodes(base.Uri, d.UriPrefix, d.UriPostfix); } set { base.Uri = value; } }
        public override string FromAddress { get { DefaultUser d = DefaultUser.GlobalDefaultUserSettings; return ResolveCodes(base.FromAddress, d.FromAddressPrefix, d.FromAddressPostfix); } set { base.FromAddress = value; } }
        public override string ForwardAddress { get { DefaultUser d = DefaultUser.GlobalDefaultUserSettings; return ResolveCodes(base.ForwardAddress, d.ForwardAddressPrefix, d.ForwardAddressPostfix); } set { base.ForwardAddress = value; } }
        /// <summary>
        /// A setter writes the raw value, so after a set the getter may return something else,
        /// namely the global value when "&lt;default&gt;" was set.
        /// </summary>
        public override string ServerFqdn { get { return Resolve(base.ServerFqdn, d => d.ServerFqdn); } set { base.ServerFqdn = value; } }
        public override string ServerPort { get { return Resolve(base.ServerPort, d => d.ServerPort); } set { base.ServerPort = value; } }
        public override string GatewayFqdn { get { return Resolve(base.GatewayFqdn, d => d.GatewayFqdn); } set { base.GatewayFqdn = value; } }
        public override string GatewayPort { get { return Resolve(base.GatewayPort, d => d.GatewayPort); } set { base.GatewayPort = value; } }
        public override string CryptedGateway { get { return Resolve(base.CryptedGateway, d => d.CryptedGateway); } set { base.CryptedGateway = value; } }
        public override string Enabled { get { return Resolve(base.Enabled, d => d.Enabled); } set { base.Enabled = value; } }
        public override string DeactivateEarlyProgress { get { return Resolve(base.DeactivateEarlyProgress, d => d.DeactivateEarlyProgress); } set { base.DeactivateEarlyProgress = value; } }
        public override string RegisterForIMCall { get { return Resolve(base.RegisterForIMCall, d => d.RegisterForIMCall); } set { base.RegisterForIMCall = value; } }
        public override string ModifyUserPresence { get { return Resolve(base.ModifyUserPresence, d => d.ModifyUserPresence); } set { base.ModifyUserPresence = value; } }
        public override string PhoneOnlyPresence { get { return Resolve(base.PhoneOnlyPresence, d => d.PhoneOnlyPresence); } set { base.PhoneOnlyPresence = value; } }
        public override string CallOnlyPresence { get { return Resolve(base.CallOnlyPresence, d => d.CallOnlyPresence); } set { base.CallOnlyPresence = value; } }
        public override string ForwardRetargetedTeamCall { get { return Resolve(base.ForwardRetargetedTeamCall, d => d.ForwardRetargetedTeamCall); } set { base.ForwardRetargetedTeamCall = value; } }
        public override string ForwardRetargetedForwardingCall { get { return Resolve(base.ForwardRetargetedForwardingCall, d => d.ForwardRetargetedForwardingCall); } set { base.ForwardRetargetedForwardingCall = value; } }
        public override string ForwardRetargetedDelegationCall { get { return Resolve(base.ForwardRetargetedDelegationCall, d => d.ForwardRetargetedDelegationCall); } set { base.ForwardRetargetedDelegationCall = value; } }
        public override string PhoneOfflineTimer { get { return Resolve(base.PhoneOfflineTimer, d => d.PhoneOfflineTimer); } set { base.PhoneOfflineTimer = value; } }

        /// <summary>
        /// XmlIgnore keeps these runtime members out of the saved user file, so a reload rebuilds
        /// them empty.
        /// </summary>
        [XmlIgnore]
        public bool bEnabled { get { return GetEnabled() == true; } }

        [XmlIgnore]
        public bool bRegisterForIMCall { get { return GetRegisterForIMCall() == true; } }

        /// <summary>
        /// Set by the configurator when the licence does not cover this user.
        /// </summary>
        [XmlIgnore]
        public bool DeactivatedByLicense { get; set; }

        /// <summary>
        /// Set only inside GetEndpointLync, and only after establishing succeeds, so after a
        /// failure it stays null and the next call tries again.
        /// </summary>
        [XmlIgnore]
        public UserEndpoint EndpointLync { get; private set; }

        [XmlIgnore]
        public PresenceSwitcher Presence { get; private set; }

        [XmlIgnore]
        public PresenceInfo PresenceInfo { get; set; }

        [XmlIgnore]
        public PresenceInfo PresenceInfoBeforeTelephone { get; set; }

        /// <summary>
        /// Creates and establishes the user's endpoint on the platform (once), at the user's
        /// registrar; null when that fails.
        /// </summary>
        public UserEndpoint GetEndpointLync(CollaborationPlatform platform)
        {
            // Once set, the same endpoint comes back whatever platform is passed.
            if (EndpointLync != null)
            {
                return EndpointLync;
            }
            try
            {
                Helper.WriteOutput("GetEndpointLync(" + Uri + "): establish UserEndpoint at " + ServerFqdn + ":" + GetServerPort());
                UserEndpoint endpoint = new UserEndpoint(platform, new UserEndpointSettings(Helper.MakeAddress(Uri), ServerFqdn, GetServerPort()));
                // BeginEstablish followed at once by EndEstablish blocks the calling thread until
                // the endpoint is established or throws.
                endpoint.EndEstablish(endpoint.BeginEstablish(null, null));
                // Presence is set before the handler is attached, so the handler's
                // IgnoreNextPresenceChange check can already see it.
                Presence = new PresenceSwitcher(endpoint);
                EndpointLync = endpoint;
                // The handler is attached before subscribing, so notifications raised by the
                // subscription itself are not lost.
                endpoint.LocalOwnerPresence.PresenceNotificationReceived += LocalOwnerPresence_PresenceNotificationReceived;
                // If subscribing throws, EndpointLync is already set, so later calls return this
                // endpoint without subscribing again.
                endpoint.LocalOwnerPresence.EndSubscribe(endpoint.LocalOwnerPresence.BeginSubscribe(null, null));
            }
            catch (Exception ex)
            {
                // The exception is only logged; the caller learns of a failed establish from the
                // null result.
                Helper.WriteOutput("GetEndpointLync(" + Uri + "): " + ex.Message);
                Helper.WriteOutput(ex);
            }
            return EndpointLync;
        }

        /// <summary>
        /// Keeps PresenceInfo at the user's aggregated presence; a change that Presence counted as
        /// its own (on the phone) is skipped.
        /// </summary>
        private void LocalOwnerPresence_PresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {
            // Each skipped notification uses up one count: with a count of 2, the next two
            // notifications leave PresenceInfo as it is.
            if (Presence != null && Presence.IgnoreNextPresenceChange > 0)
            {
                Presence.IgnoreNextPresenceChange--;
                return;
            }
            // A notification without an aggregated state yields Unknown.
            PresenceInfo.PresenceAvailability availability = PresenceInfo.PresenceAvailability.Unknown;
            if (e.AggregatedPresenceState != null)
            {
                // the highest named value not above the aggregate: 3500 is Online, 18500 Offline
                availability = PresenceInfo.PresenceAvailability.None;
                // The result is the largest qualifying value, so the declaration order of the enum
                // does not matter. Example: with named values 3500 and 6500 and an aggregate of
                // 4000, 3500 is kept.
                foreach (PresenceInfo.PresenceAvailability a in Enum.GetValues(typeof(PresenceInfo.PresenceAvailability)))
                {
                    // Starting from None means a value equal to or below None is never chosen, and
                    // an aggregate below every other value leaves None.
                    if ((long)a <= e.AggregatedPresenceState.AvailabilityValue && a > availability)
                    {
                        availability = a;
                    }
                }
            }
            // A new object replaces the old one rather than changing it, so code holding the
            // earlier PresenceInfo keeps its old values.
            PresenceInfo = new PresenceInfo() { UserUri = Uri, Availability = availability };
            Helper.WriteOutput("Presence of " + PresenceInfo.ToString());
        }
    }
}
