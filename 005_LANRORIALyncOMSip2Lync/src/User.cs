/*
 * Models one user's configuration as strings with change notification, plus a one-shot timer that
 * publishes presence when a phone stops registering. Every setting is kept as text, and typed
 * Get/Set pairs parse it on read: "True"/"False" become bool? and digits become int. The marker
 * "<default>" written by FillWithDefaultValues therefore reads back as null or 0. Identity is the
 * Id alone, compared without regard to case in Equals, GetHashCode and CompareMemberwise. Callers
 * restart the timer through ResetPhoneOfflineTimer; when it runs out, OnTimer may publish Offline,
 * but only for a ComputedUser.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Threading;
using LANRORIA.Lync.OMSip2Lync.Helpers;
namespace LANRORIA.Lync.OMSip2Lync
{
    [Serializable]
    public class User : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        #region Attributes

        private string _Id;
        private string _Uri;
        private string _ServerFqdn;
        private string _ServerPort;

        private string _FromAddress;
        private string _ForwardAddress;
        private string _GatewayFqdn;
        private string _GatewayPort;
        private string _CryptedGateway;

        private string _Enabled;
        private string _DeactivateEarlyProgress;
        private string _RegisterForIMCall;
        private string _ModifyUserPresence;
        private string _PhoneOnlyPresence;
        private string _CallOnlyPresence;
        private string _ForwardRetargetedTeamCall;
        private string _ForwardRetargetedForwardingCall;
        private string _ForwardRetargetedDelegationCall;
        private string _PhoneOfflineTimer;
        #endregion

        /// <summary>
        /// Raised by every property setter after a real change, with the property name as written
        /// in that setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // Create the OnPropertyChanged method to raise the event
        protected void OnPropertyChanged(string propertyName)
        {
            // Subscribers are checked first because invoking a null delegate would throw; while
            // nothing is attached, setters change the field silently.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        #region Properties
        public string Id
        {
            get { return _Id; }
            set
            {
                // The comparison is ordinal and case-sensitive, so "true" replacing "True" still
                // raises the event even though both parse to the same bool.
                if (value != _Id)
                {
                    _Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// This is virtual, as are the other settings and their Get/Set helpers, so a subclass can
        /// replace storage or parsing.
        /// </summary>
        public virtual string Uri
        {
            get { return _Uri; }
            set
            {
                if (value != _Uri)
                {
                    _Uri = value;
                    OnPropertyChanged("Uri");
                }
            }
        }

        public virtual string ServerFqdn
        {
            get { return _ServerFqdn; }
            set
            {
                if (value != _ServerFqdn)
                {
                    _ServerFqdn = value;
                    OnPropertyChanged("ServerFqdn");
                }
            }
        }

        public virtual string ServerPort
        {
            get { return _ServerPort; }
            set
            {
                if (value != _ServerPort)
                {
                    _ServerPort = value;
                    OnPropertyChanged("ServerPort");
                }
            }
        }

        /// <summary>
        /// Example: ServerPort "5061" gives 5061, while "&lt;default&gt;", null or "abc" give 0, so
        /// 0 stands both for unset and for invalid text.
        /// </summary>
        public virtual int GetServerPort()
        {
            int ret = 0;

            if (int.TryParse(ServerPort, out ret))
            {
                return ret;
            }
            else
            {
                return 0;
            }
        }

        public virtual void SetServerPort(int i)
        {
            // Writes through the ServerPort property, so the change event fires only when the
            // resulting text differs.
            ServerPort = i.ToString();
        }

        public virtual string FromAddress
        {
            get { return _FromAddress; }
            set
            {
                if (value != _FromAddress)
                {
                    _FromAddress = value;
                    OnPropertyChanged("FromAddress");
                }
            }
        }

        public virtual string ForwardAddress
        {
            get { return _ForwardAddress; }
            set
            {
                if (value != _ForwardAddress)
                {
                    _ForwardAddress = value;
                    OnPropertyChanged("ForwardAddress");
                }
            }
        }

        public virtual string GatewayFqdn
        {
            get { return _GatewayFqdn; }
            set
            {
                if (value != _GatewayFqdn)
                {
                    _GatewayFqdn = value;
                    OnPropertyChanged("GatewayFqdn");
                }
            }
        }

        public virtual string GatewayPort
        {
            get { return _GatewayPort; }
            set
            {
                if (value != _GatewayPort)
                {
                    _GatewayPort = value;
                    OnPropertyChanged("GatewayPort");
                }
            }
        }

        /// <summary>
        /// Parsed the same way as GetServerPort: "&lt;default&gt;", null or non-numeric text yields
        /// 0.
        /// </summary>
        public virtual int GetGatewayPort()
        {
            int ret = 0;

            if (int.TryParse(GatewayPort, out ret))
            {
                return ret;
            }
            else
            {
                return 0;
            }
        }

        public virtual void SetGatewayPort(int i)
        {
            GatewayPort = i.ToString();
        }

        public virtual string CryptedGateway
        {
            get { return _CryptedGateway; }
            set
            {
                if (value != _CryptedGateway)
                {
                    _CryptedGateway = value;
                    OnPropertyChanged("CryptedGateway");
                }
            }
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, with surrounding spaces. Anything
        /// else, including "&lt;default&gt;" and null, makes the method return null; the initial
        /// true in ret is never returned.
        /// </summary>
        public virtual bool? GetCryptedGateway()
        {
            bool ret = true;

            if (bool.TryParse(CryptedGateway, out ret))
            {
                return ret;
            }
            return null;
        }

        /// <summary>
        /// A bool? with a value prints as "True" or "False", which GetCryptedGateway parses back to
        /// the same value. Null clears the text, which then also reads as null.
        /// </summary>
        public virtual void SetCryptedGateway(bool? b)
        {
            if (b == null)
            {
                CryptedGateway = null;
            }
            else
            {
                CryptedGateway = b.ToString();
            }
        }

        public virtual string Enabled
        {
            get { return _Enabled; }
            set
            {
                if (value != _Enabled)
                {
                    _Enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }

        /// <summary>
        /// Callers test GetEnabled() == true, so null from unparsable text counts as not enabled in
        /// the timer logic below.
        /// </summary>
        public virtual bool? GetEnabled()
        {
            bool ret = true;

            if (bool.TryParse(Enabled, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetEnabled(bool? b)
        {
            if (b == null)
            {
                Enabled = null;
            }
            else
            {
                Enabled = b.ToString();
            }
        }

        public virtual string DeactivateEarlyProgress
        {
            get { return _DeactivateEarlyProgress; }
            set
            {
                if (value != _DeactivateEarlyProgress)
                {
                    _DeactivateEarlyProgress = value;
                    OnPropertyChanged("DeactivateEarlyProgress");
                }
            }
        }

        public virtual bool? GetDeactivateEarlyProgress()
        {
            bool ret = true;

            if (bool.TryParse(DeactivateEarlyProgress, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetDeactivateEarlyProgress(bool? b)
        {
            if (b == null)
            {
                DeactivateEarlyProgress = null;
            }
            else
            {
                DeactivateEarlyProgress = b.ToString();
            }
        }

        public virtual string RegisterForIMCall
        {
            get { return _RegisterForIMCall; }
            set
            {
                if (value != _RegisterForIMCall)
                {
                    _RegisterForIMCall = value;
                    OnPropertyChanged("RegisterForIMCall");
                }
            }
        }

        public virtual bool? GetRegisterForIMCall()
        {
            bool ret = true;

            if (bool.TryParse(RegisterForIMCall, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetRegisterForIMCall(bool? b)
        {
            if (b == null)
            {
                RegisterForIMCall = null;
            }
            else
            {
                RegisterForIMCall = b.ToString();
            }
        }

        public virtual string ModifyUserPresence
        {
            get { return _ModifyUserPresence; }
            set
            {
                if (value != _ModifyUserPresence)
                {
                    _ModifyUserPresence = value;
                    OnPropertyChanged("ModifyUserPresence");
                }
            }
        }

        public virtual bool? GetModifyUserPresence()
        {
            bool ret = true;

            if (bool.TryParse(ModifyUserPresence, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetModifyUserPresence(bool? b)
        {
            if (b == null)
            {
                ModifyUserPresence = null;
            }
            else
            {
                ModifyUserPresence = b.ToString();
            }
        }

        public virtual string PhoneOnlyPresence
        {
            get { return _PhoneOnlyPresence; }
            set
            {
                if (value != _PhoneOnlyPresence)
                {
                    _PhoneOnlyPresence = value;
                    OnPropertyChanged("PhoneOnlyPresence");
                }
            }
        }

        public virtual bool? GetPhoneOnlyPresence()
        {
            bool ret = true;

            if (bool.TryParse(PhoneOnlyPresence, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetPhoneOnlyPresence(bool? b)
        {
            if (b == null)
            {
                PhoneOnlyPresence = null;
            }
            else
            {
                PhoneOnlyPresence = b.ToString();

            }
        }

        public virtual string CallOnlyPresence
        {
            get { return _CallOnlyPresence; }
            set
            {
                if (value != _CallOnlyPresence)
                {
                    _CallOnlyPresence = value;
                    OnPropertyChanged("CallOnlyPresence");
                }
            }
        }

        public virtual bool? GetCallOnlyPresence()
        {
            bool ret = true;

            if (bool.TryParse(CallOnlyPresence, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetCallOnlyPresence(bool? b)
        {
            if (b == null)
            {
                CallOnlyPresence = null;
            }
            else
            {
                CallOnlyPresence = b.ToString();
            }
        }

        public virtual string ForwardRetargetedTeamCall
        {
            get { return _ForwardRetargetedTeamCall; }
            set
            {
                if (value != _ForwardRetargetedTeamCall)
                {
                    _ForwardRetargetedTeamCall = value;
                    OnPropertyChanged("ForwardRetargetedTeamCall");
                }
            }
        }

        public virtual bool? GetForwardRetargetedTeamCall()
        {
            bool ret = true;

            if (bool.TryParse(ForwardRetargetedTeamCall, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetForwardRetargetedTeamCall(bool? b)
        {
            if (b == null)
            {
                ForwardRetargetedTeamCall = null;
            }
            else
            {
                ForwardRetargetedTeamCall = b.ToString();
            }
        }

        public virtual string ForwardRetargetedForwardingCall
        {
            get { return _ForwardRetargetedForwardingCall; }
            set
            {
                if (value != _ForwardRetargetedForwardingCall)
                {
                    _ForwardRetargetedForwardingCall = value;
                    OnPropertyChanged("ForwardRetargetedForwardingCall");
                }
            }
        }

        public virtual bool? GetForwardRetargetedForwardingCall()
        {
            bool ret = true;

            if (bool.TryParse(ForwardRetargetedForwardingCall, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetForwardRetargetedForwardingCall(bool? b)
        {
            if (b == null)
            {
                ForwardRetargetedForwardingCall = null;
            }
            else
            {
                ForwardRetargetedForwardingCall = b.ToString();
            }
        }

        public virtual string ForwardRetargetedDelegationCall
        {
            get { return _ForwardRetargetedDelegationCall; }
            set
            {
                if (value != _ForwardRetargetedDelegationCall)
                {
                    _ForwardRetargetedDelegationCall = value;
                    OnPropertyChanged("ForwardRetargetedDelegationCall");
                }
            }
        }

        public virtual bool? GetForwardRetargetedDelegationCall()
        {
            bool ret = true;

            if (bool.TryParse(ForwardRetargetedDelegationCall, out ret))
            {
                return ret;
            }
            return null;
        }

        public virtual void SetForwardRetargetedDelegationCall(bool? b)
        {
            if (b == null)
            {
                ForwardRetargetedDelegationCall = null;
            }
            else
            {
                ForwardRetargetedDelegationCall = b.ToString();
            }
        }
        public virtual string PhoneOfflineTimer
        {
            get { return _PhoneOfflineTimer; }
            set
            {
                if (value != _PhoneOfflineTimer)
                {
                    _PhoneOfflineTimer = value;
                    OnPropertyChanged("PhoneOfflineTimer");
                }
            }
        }

        /// <summary>
        /// Example: "30" gives 30, and "&lt;default&gt;" gives 0, which ResetPhoneOfflineTimer
        /// treats as a request to stop the timer.
        /// </summary>
        public virtual int GetPhoneOfflineTimer()
        {
            int ret = 0;

            if (int.TryParse(PhoneOfflineTimer, out ret))
            {
                return ret;
            }
            else
            {
                return 0;
            }
        }

        public virtual void SetPhoneOfflineTimer(int i)
        {
            PhoneOfflineTimer = i.ToString();
        }

        /// <summary>
        /// One-shot timer per user whose callback is OnTimer. Only ResetPhoneOfflineTimer arms it,
        /// and Dispose releases it.
        /// </summary>
        internal Timer OfflineTimer { get; private set; }
        #endregion

        #region Constructor
        
        public User()
        {
            // Both due time and period are infinite, so the timer stays stopped until
            // ResetPhoneOfflineTimer arms it. FillWithDefaultValues then marks the settings unset,
            // while Id, Uri and the two addresses remain null.
            OfflineTimer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            FillWithDefaultValues();
        }

        internal User(string id)
        {
            // Id is set before the markers are written; FillWithDefaultValues never touches Id, so
            // the value survives.
            Id = id;
            OfflineTimer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            FillWithDefaultValues();
        }

        // copy Constructor
        public User(User usr)
        {
            if (usr == null) { return; }

            // The markers are written first, and each of them is then overwritten from usr. The
            // copy ends with usr's values, including any markers usr still had.
            FillWithDefaultValues();

            Id = usr.Id;
            DeactivateEarlyProgress = usr.DeactivateEarlyProgress;
            ForwardAddress = usr.ForwardAddress;
            FromAddress = usr.FromAddress;
            CryptedGateway = usr.CryptedGateway;
            GatewayFqdn = usr.GatewayFqdn;
            GatewayPort = usr.GatewayPort;
            RegisterForIMCall = usr.RegisterForIMCall;
            ModifyUserPresence = usr.ModifyUserPresence;
            PhoneOnlyPresence = usr.PhoneOnlyPresence;
            CallOnlyPresence = usr.CallOnlyPresence;
            ForwardRetargetedTeamCall = usr.ForwardRetargetedTeamCall;
            ForwardRetargetedForwardingCall = usr.ForwardRetargetedForwardingCall;
            ForwardRetargetedDelegationCall = usr.ForwardRetargetedDelegationCall;
            Enabled = usr.Enabled;
            ServerFqdn = usr.ServerFqdn;
            ServerPort = usr.ServerPort;
            Uri = usr.Uri;
           
            PhoneOfflineTimer = usr.PhoneOfflineTimer;

            // The copy gets its own stopped timer instead of sharing usr's, so a countdown running
            // on the source does not carry over.
            OfflineTimer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }
        #endregion

        #region Destructor

        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            // After this, the Change call in ResetPhoneOfflineTimer would throw
            // ObjectDisposedException for this user.
            OfflineTimer.Dispose();
        }
        #endregion

        #region Helper

        public override int GetHashCode()
        {
            // When Id is null, every such User shares the same hash.
            if (Id == null)
            {
                return 0;
            }
            else
            {
                // The hash ignores case under the current culture, so Ids that Equals treats as
                // equal, such as "User1" and "USER1", produce the same hash.
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Id);
            }
        }

        // check if id is the same
        public override bool Equals(Object obj)
        {
            // Ids are compared ignoring case under the current culture, and two Users whose Ids
            // are both null count as equal. Null or a non-User falls back to base.Equals, which
            // returns false for them.
            if (obj != null && obj is User)
            {
                return (string.Compare(Id, (obj as User).Id, true) == 0);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override string ToString()
        {
            // Placeholders are numbered by argument position, not by text order: {4} is Enabled,
            // the fifth argument.
            return string.Format("Id='{0}', Uri='{1}', Enabled='{4}', FromAddress='{2}', ForwardAddress='{3}'", Id, Uri, FromAddress, ForwardAddress, Enabled);
        }

        public string ToStringFull()
        {
            // Placeholders refer to argument positions, so Enabled is {12} and the flags that
            // follow run from {13} to {18} in argument order.
            return string.Format("Id='{0}', Uri='{1}', Enabled='{12}', FromAddress='{2}', ForwardAddress='{3}', ServerFqdn='{4}', ServerPort='{5}', ModifyUserPresence='{10}', PhoneOnlyPresence='{11}',  PhoneOfflineTimer='{13}', CallOnlyPresence='{14}', ForwardRetargetedTeamCall={15}, ForwardRetargetedDelegationCall={16}, ForwardRetargetedForwardingCall={17}, RegisterForIMCall={18}  ",
                Id, Uri, FromAddress, ForwardAddress, ServerFqdn, ServerPort, GatewayFqdn, GatewayPort, CryptedGateway, DeactivateEarlyProgress, ModifyUserPresence, PhoneOnlyPresence, Enabled, PhoneOfflineTimer, CallOnlyPresence, ForwardRetargetedTeamCall, ForwardRetargetedDelegationCall, ForwardRetargetedForwardingCall, RegisterForIMCall);
        }

        // Marks every setting as "<default>" so that no value is set for it
        public void FillWithDefaultValues()
        {
            // Id, Uri, FromAddress and ForwardAddress are left as they are. Every other setting
            // gets the marker, which the typed getters read as null or 0.
            PhoneOnlyPresence = "<default>";
            CallOnlyPresence = "<default>";
            ForwardRetargetedTeamCall = "<default>";
            ForwardRetargetedForwardingCall = "<default>";
            ForwardRetargetedDelegationCall = "<default>";
            DeactivateEarlyProgress = "<default>";
            CryptedGateway = "<default>";
            GatewayFqdn = "<default>";
            GatewayPort = "<default>";
            ModifyUserPresence = "<default>";
            RegisterForIMCall = "<default>";
            ServerFqdn = "<default>";
            ServerPort = "<default>"; 

            Enabled = "<default>";
            PhoneOfflineTimer = "<default>";
        }

        /// <summary>
        /// Returns 0 when the Ids differ or usr is null. Otherwise it returns 1 if every field
        /// matches ignoring case, or the group of the first difference: 2 for Uri, addresses and
        /// Enabled, 3 for server and gateway, 4 for presence, forwarding flags and the timer.
        /// Groups are checked in order, so a change in both Uri and ServerPort reports 2.
        /// </summary>
        public virtual int CompareMemberwise(User usr)
        {
            if (Equals(usr))
            {
                if (string.Compare(Uri, usr.Uri, true) != 0) { return 2; }
                if (string.Compare(FromAddress, usr.FromAddress, true) != 0) { return 2; }
                if (string.Compare(ForwardAddress, usr.ForwardAddress, true) != 0) { return 2; }
                if (string.Compare(Enabled, usr.Enabled, true) != 0) { return 2; }

                if (string.Compare(CryptedGateway, usr.CryptedGateway, true) != 0) { return 3; }
                if (string.Compare(GatewayFqdn, usr.GatewayFqdn, true) != 0) { return 3; }
                if (string.Compare(GatewayPort, usr.GatewayPort, true) != 0) { return 3; }
                if (string.Compare(ServerFqdn, usr.ServerFqdn, true) != 0) { return 3; }
                if (string.Compare(ServerPort, usr.ServerPort, true) != 0) { return 3; }

                if (string.Compare(ModifyUserPresence, usr.ModifyUserPresence, true) != 0) { return 4; }
                if (string.Compare(RegisterForIMCall, usr.RegisterForIMCall, true) != 0) { return 4; }
                if (string.Compare(PhoneOnlyPresence, usr.PhoneOnlyPresence, true) != 0) { return 4; }
                if (string.Compare(CallOnlyPresence, usr.CallOnlyPresence, true) != 0) { return 4; }
                // Compared as text, so "05" and "5" count as different even though
                // GetPhoneOfflineTimer returns 5 for both.
                if (string.Compare(PhoneOfflineTimer, usr.PhoneOfflineTimer, true) != 0) { return 4; }
                if (string.Compare(ForwardRetargetedTeamCall, usr.ForwardRetargetedTeamCall, true) != 0) { return 4; }
                if (string.Compare(ForwardRetargetedForwardingCall, usr.ForwardRetargetedForwardingCall, true) != 0) { return 4; }
                if (string.Compare(ForwardRetargetedDelegationCall, usr.ForwardRetargetedDelegationCall, true) != 0) { return 4; }
                if (string.Compare(DeactivateEarlyProgress, usr.DeactivateEarlyProgress, true) != 0) { return 4; }

                return 1;
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Restarts the phone-offline timer with GetPhoneOfflineTimer() seconds (0 stops it); a
        /// registration or call shows that the phone is still there. With arg_bSetPresence, a user
        /// shown Offline or Unknown is published Online first, as a registration does.
        /// </summary>
        public void ResetPhoneOfflineTimer(bool arg_bSetPresence)
        {
            // Presence and PresenceInfo are read through ComputedUser. For any other User the cast
            // yields null, the presence step is skipped, and only the timer is restarted.
            ComputedUser usr = this as ComputedUser;
            if (arg_bSetPresence && usr != null && usr.GetEnabled() == true && usr.GetModifyUserPresence() == true && usr.Presence != null && usr.PresenceInfo != null
                && (usr.PresenceInfo.Availability == PresenceInfo.PresenceAvailability.Offline || usr.PresenceInfo.Availability == PresenceInfo.PresenceAvailability.Unknown))
            {
                PresenceInfo presInf = new PresenceInfo();
                presInf.Availability = PresenceInfo.PresenceAvailability.Online;
                // The publish call runs while the log message is being built, and its bool result
                // chooses "succeeded" or "failed". GetCallOnlyPresence() == true turns null into
                // false.
                Helper.WriteOutput("PhoneOfflineTimer: publish presence " + presInf.Availability + " for User " + Id + (usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true) ? " succeeded" : " failed"));
            }
            int iSeconds = GetPhoneOfflineTimer();
            // Change re-arms the one-shot timer from now and replaces any earlier due time.
            // Example: 30 gives 30000 ms, while 0, a negative value or unparsable text gives
            // Timeout.Infinite, which stops it. The period stays infinite, so the timer fires once
            // per arming.
            OfflineTimer.Change(iSeconds > 0 ? iSeconds * 1000 : Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The timer ran out without a new registration: the phone counts as unregistered, as for
        /// an f-presenceCommand other than register (Offline when the user has phone-only presence).
        /// </summary>
        void OnTimer(object o)
        {
            // Runs on a thread-pool thread when the timer fires. Nothing is published unless the
            // user is a ComputedUser whose Enabled and ModifyUserPresence parse to true and whose
            // Presence is set.
            ComputedUser usr = this as ComputedUser;
            if (usr == null || usr.GetEnabled() != true || usr.GetModifyUserPresence() != true || usr.Presence == null)
            {
                return;
            }
            if (usr.GetPhoneOnlyPresence() == true)
            {
                PresenceInfo presInf = new PresenceInfo();
                presInf.Availability = PresenceInfo.PresenceAvailability.Offline;

                // The first call passes null and the second the Offline info, both with true. The
                // || short-circuits, so if the first call returns false the Offline publish is not
                // attempted and the failure is logged.
                if (!usr.Presence.PublishPresence(null, true) || !usr.Presence.PublishPresence(presInf, true))
                {
                    Helper.WriteOutput("PhoneOfflineTimer: publish presence " + presInf.Availability + " for User " + Id + " failed");
                }
                else
                {
                    Helper.WriteOutput("PhoneOfflineTimer: publish presence " + presInf.Availability + " for User " + Id + " succeeded");
                }
            }
            else
            {
                // Without phone-only presence the timer only logs, and the user's presence is left
                // as it was.
                Helper.WriteOutput("PhoneOfflineTimer: NOT setting presence for: " + Id);
            }
        }

    }
}
