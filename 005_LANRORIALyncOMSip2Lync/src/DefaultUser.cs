/*
 * Holds one shared template of user settings. A DefaultUser extends User with prefix and postfix
 * strings for the Uri, From and Forward addresses. When built, it replaces the base class's
 * "<default>" markers with concrete values. The shared instance is created lazily through
 * GlobalDefaultUserSettings and can be swapped by assigning it. Registrar and gateway values come
 * from a Helpers.Settings object created in the constructor, so each new DefaultUser reads them
 * afresh.
 */
using System;
using System.CodeDom.Compiler;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
    [Serializable]
    public class DefaultUser : User 
    {
        /// <summary>
        /// Backing field of GlobalDefaultUserSettings; it stays null until the first read or an
        /// explicit assignment.
        /// </summary>
        static DefaultUser g_GlobalDefaultUserSettings = null;

        string _UriPostfix;
        string _UriPrefix;
        string _FromAddressPostfix;
        string _FromAddressPrefix;
        string _ForwardAddressPostfix;
        string _ForwardAddressPrefix;

        #region Properties
        // This is a singleton: to ensure only one instance is used.
        public static DefaultUser GlobalDefaultUserSettings
        {
            get
            {
                // The instance is created on first read. Assigning null through the setter makes
                // the next read build a fresh DefaultUser with the current settings.
                if (g_GlobalDefaultUserSettings == null)
                {
                    g_GlobalDefaultUserSettings = new DefaultUser();
                }
                return DefaultUser.g_GlobalDefaultUserSettings;
            }
            set
            {
                LANRORIA.Lync.OMSip2Lync.DefaultUser.g_GlobalDefaultUserSettings = value;
            }
        }

        public string UriPostfix
        {
            get { return _UriPostfix; }
            set
            {
                // This follows the pattern of every setter in User: the change event fires only
                // when the new string differs by ordinal comparison, so assigning an equal value
                // raises nothing.
                if (value != _UriPostfix)
                {
                    _UriPostfix = value;
                    OnPropertyChanged("UriPostfix");
                }
            }
        }

        public string UriPrefix
        {
            get { return _UriPrefix; }
            set
            {
                if (value != _UriPrefix)
                {
                    _UriPrefix = value;
                    OnPropertyChanged("UriPrefix");
                }
            }
        }

        public string FromAddressPostfix
        {
            get { return _FromAddressPostfix; }
            set
            {
                if (value != _FromAddressPostfix)
                {
                    _FromAddressPostfix = value;
                    OnPropertyChanged("FromAddressPostfix");
                }
            }
        }

        public string FromAddressPrefix
        {
            get { return _FromAddressPrefix; }
            set
            {
                if (value != _FromAddressPrefix)
                {
                    _FromAddressPrefix = value;
                    OnPropertyChanged("FromAddressPrefix");
                }
            }
        }

        public string ForwardAddressPostfix
        {
            get { return _ForwardAddressPostfix; }
            set
            {
                if (value != _ForwardAddressPostfix)
                {
                    _ForwardAddressPostfix = value;
                    OnPropertyChanged("ForwardAddressPostfix");
                }
            }
        }

        public string ForwardAddressPrefix
        {
            get { return _ForwardAddressPrefix; }
            set
            {
                if (value != _ForwardAddressPrefix)
                {
                    _ForwardAddressPrefix = value;
                    OnPropertyChanged("ForwardAddressPrefix");
                }
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// base() first runs User(), which creates a stopped timer and writes "&lt;default&gt;"
        /// into the flag, server and gateway fields; the assignments below overwrite each of those.
        /// No handler can be attached yet, so the change events raised here reach nobody. Flags use
        /// the strings "True" and "False" that bool.TryParse in User's getters reads, and
        /// PhoneOfflineTimer "0" leaves the offline timer stopped.
        /// </summary>
        public DefaultUser() :base()
        {
            UriPostfix = "";
            UriPrefix = "";
            Uri = "";
            FromAddressPostfix = "";
            FromAddressPrefix = "";
            FromAddress = "";
            ForwardAddressPostfix = "";
            ForwardAddressPrefix = "";
            ForwardAddress = "";
             DeactivateEarlyProgress = "True";
             RegisterForIMCall = "False";
             ModifyUserPresence = "True";
             PhoneOnlyPresence = "False";
             CallOnlyPresence ="False";
             ForwardRetargetedTeamCall= "True";
             ForwardRetargetedDelegationCall = "True";
            ForwardRetargetedForwardingCall ="True";
             Enabled ="True";
             PhoneOfflineTimer ="0";

             LANRORIA.Lync.OMSip2Lync.Helpers.Settings settings = new LANRORIA.Lync.OMSip2Lync.Helpers.Settings();

            // Ports are stored as text. GetServerPort and GetGatewayPort parse them back and
            // return 0 when the text is not an integer.
            ServerPort = settings.RegistrarPort.ToString();
            ServerFqdn = settings.RegistrarFQDN;
            GatewayPort= settings.GatewayPort.ToString();
            GatewayFqdn = settings.GatewayFqdn;
            CryptedGateway = settings.CryptedGateway.ToString();
        }

        // copy Constructor
        public DefaultUser(DefaultUser usr) : base(usr)
        {
            // base(usr) has already copied the User fields, including Uri, FromAddress and
            // ForwardAddress, so only the six prefix and postfix strings are added here.
            UriPostfix = usr.UriPostfix;
            UriPrefix = usr.UriPrefix;
            FromAddressPostfix = usr.FromAddressPostfix;
            FromAddressPrefix = usr.FromAddressPrefix;
            ForwardAddressPostfix = usr.ForwardAddressPostfix;
            ForwardAddressPrefix = usr.ForwardAddressPrefix;
        }

        #endregion

    }
}
