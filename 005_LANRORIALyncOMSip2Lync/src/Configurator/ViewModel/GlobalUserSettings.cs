/*
 * Backs a settings form for the default user, meant for data binding: each property reads and
 * writes straight through to one DefaultUser instance held in _defaultUserSetting, and raises
 * PropertyChanged only when the value actually changes. LoadSettings fills that instance from an
 * XML file under the app data path. Save writes it back and publishes a copy as
 * DefaultUser.GlobalDefaultUserSettings. Cancel drops the edits by reloading. Swapping the whole
 * instance raises a change notice for every wrapper property, so bindings refresh at once, and
 * after a save PopupWindowOpen turns true until a two-second dispatcher timer turns it off again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Holds no copy of the values itself: every wrapper property forwards to the current
    /// DefaultUserSetting, so replacing that instance changes what all of them return.
    /// </summary>
    public class GlobalUserSettings : ViewModelBase
    {
        /// <summary>
        /// Backing value for PopupWindowOpen; false until a save sets it.
        /// </summary>
        private bool m_bPopupWindowOpen;
        
        /// <summary>
        /// Does not read the file; until LoadSettings runs, the wrappers show the values of the
        /// DefaultUser created in the field initializer further down.
        /// </summary>
        public GlobalUserSettings()
        {
        }
        /// <summary>
        /// RaisePropertyChanged is given plain strings throughout this class, so renaming any
        /// property here means changing its string too, or the view will not refresh it.
        /// </summary>
        public const string DefaultUserSettingPropertyName = "DefaultUserSetting";
        /// <summary>
        /// Must stay non-null, because every wrapper dereferences it without a check. The reference
        /// test means that assigning a different instance with equal values still raises every
        /// notice, while assigning the same instance again raises nothing, even if its fields were
        /// changed elsewhere.
        /// </summary>
        public DefaultUser DefaultUserSetting
        {
            get
            {
                return _defaultUserSetting;
            }

            set
            {
                if(!ReferenceEquals(_defaultUserSetting, value))
                {
                    _defaultUserSetting = value;

                    // The names after this one cover every wrapper property below except
                    // PopupWindowOpen, so a bound view rereads all fields from the new instance; a
                    // new wrapper property must be added to this list as well.
                    this.RaisePropertyChanged(DefaultUserSettingPropertyName);
                    this.RaisePropertyChanged("ServerFqdn");
                    this.RaisePropertyChanged("GatewayFqdn");
                    this.RaisePropertyChanged("ServerPort");
                    this.RaisePropertyChanged("GatewayPort");
                    this.RaisePropertyChanged("CryptedGateway");
                    this.RaisePropertyChanged("UriPostfix");
                    this.RaisePropertyChanged("UriPrefix");
                    this.RaisePropertyChanged("FromAddressPostfix");
                    this.RaisePropertyChanged("FromAddressPrefix");
                    this.RaisePropertyChanged("ForwardAddressPostfix");
                    this.RaisePropertyChanged("ForwardAddressPrefix");
                    this.RaisePropertyChanged("UserEnabled");
                    this.RaisePropertyChanged("RegisterForIMCall");
                    this.RaisePropertyChanged("DeactivateEarlyProgress");
                    this.RaisePropertyChanged("ModifyUserPresence");
                    this.RaisePropertyChanged("PhoneOnlyPresence");
                    this.RaisePropertyChanged("CallOnlyPresence");
                    this.RaisePropertyChanged("ForwardRetargetedDelegationCall");
                    this.RaisePropertyChanged("ForwardRetargetedTeamCall");
                    this.RaisePropertyChanged("ForwardRetargetedForwardingCall");
                    this.RaisePropertyChanged("PhoneOfflineTimer");
                }
            }
        }

        /// <summary>
        /// Each string wrapper follows the same pattern: it reads through, and on write it stores
        /// and notifies only when the text differs by value, so typing the same text twice raises
        /// one notice.
        /// </summary>
        public string ServerFqdn
        {
            get
            {
                return DefaultUserSetting.ServerFqdn;
            }
            set
            {
                if(DefaultUserSetting.ServerFqdn != value)
                {
                    DefaultUserSetting.ServerFqdn = value;
                    this.RaisePropertyChanged("ServerFqdn");
                }
            }
        }
        public string GatewayFqdn
        {
            get
            {
                return DefaultUserSetting.GatewayFqdn;
            }
            set
            {
                if (DefaultUserSetting.GatewayFqdn != value)
                {
                    DefaultUserSetting.GatewayFqdn = value;
                    this.RaisePropertyChanged("GatewayFqdn");
                }
            }
        }
        /// <summary>
        /// The port is kept as text, and any string, including an empty one, passes through here
        /// without a numeric check.
        /// </summary>
        public string ServerPort
        {
            get
            {
                return DefaultUserSetting.ServerPort;
            }
            set
            {
                if (DefaultUserSetting.ServerPort != value)
                {
                    DefaultUserSetting.ServerPort = value;
                    this.RaisePropertyChanged("ServerPort");
                }
            }
        }

        public string GatewayPort
        {
            get
            {
                return DefaultUserSetting.GatewayPort;
            }
            set
            {
                if (DefaultUserSetting.GatewayPort != value)
                {
                    DefaultUserSetting.GatewayPort = value;
                    this.RaisePropertyChanged("GatewayPort");
                }
            }
        }
        /// <summary>
        /// The boolean wrappers go through Get/Set methods instead of fields. Comparing with true
        /// turns the result into a plain bool; if the getter returns a nullable bool, null reads as
        /// false.
        /// </summary>
        public bool CryptedGateway
        {
            get
            {
                if (DefaultUserSetting.GetCryptedGateway() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetCryptedGateway() != value)
                {
                    DefaultUserSetting.SetCryptedGateway(value);
                    this.RaisePropertyChanged("CryptedGateway");
                }
            }
        }

        public string UriPostfix
        {
            get
            {
                return DefaultUserSetting.UriPostfix;
            }
            set
            {
                if (DefaultUserSetting.UriPostfix != value)
                {
                    DefaultUserSetting.UriPostfix = value;
                    this.RaisePropertyChanged("UriPostfix");
                }
            }
        }
        public string UriPrefix
        {
            get
            {
                return DefaultUserSetting.UriPrefix;
            }
            set
            {
                if (DefaultUserSetting.UriPrefix != value)
                {
                    DefaultUserSetting.UriPrefix = value;
                    this.RaisePropertyChanged("UriPrefix");
                }
            }
        }
        public string FromAddressPostfix
        {
            get
            {
                return DefaultUserSetting.FromAddressPostfix;
            }
            set
            {
                if (DefaultUserSetting.FromAddressPostfix != value)
                {
                    DefaultUserSetting.FromAddressPostfix = value;
                    this.RaisePropertyChanged("FromAddressPostfix");
                }
            }
        }
        public string FromAddressPrefix
        {
            get
            {
                return DefaultUserSetting.FromAddressPrefix;
            }
            set
            {
                if (DefaultUserSetting.FromAddressPrefix != value)
                {
                    DefaultUserSetting.FromAddressPrefix = value;
                    this.RaisePropertyChanged("FromAddressPrefix");
                }
            }
        }
        public string ForwardAddressPostfix
        {
            get
            {
                return DefaultUserSetting.ForwardAddressPostfix;
            }
            set
            {
                if (DefaultUserSetting.ForwardAddressPostfix != value)
                {
                    DefaultUserSetting.ForwardAddressPostfix = value;
                    this.RaisePropertyChanged("ForwardAddressPostfix");
                }
            }
        }
        public string ForwardAddressPrefix
        {
            get
            {
                return DefaultUserSetting.ForwardAddressPrefix;
            }
            set
            {
                if (DefaultUserSetting.ForwardAddressPrefix != value)
                {
                    DefaultUserSetting.ForwardAddressPrefix = value;
                    this.RaisePropertyChanged("ForwardAddressPrefix");
                }
            }
        }

        /// <summary>
        /// Exposed as UserEnabled although it maps to GetEnabled and SetEnabled, so the notice
        /// string must match the property name, not the accessor name.
        /// </summary>
        public bool UserEnabled
        {
            get
            {
                if (DefaultUserSetting.GetEnabled() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetEnabled() != value)
                {
                    DefaultUserSetting.SetEnabled(value);
                    this.RaisePropertyChanged("UserEnabled");
                }
            }
        }
        public bool DeactivateEarlyProgress
        {
            get
            {
                if (DefaultUserSetting.GetDeactivateEarlyProgress() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetDeactivateEarlyProgress() != value)
                {
                    DefaultUserSetting.SetDeactivateEarlyProgress(value);
                    this.RaisePropertyChanged("DeactivateEarlyProgress");
                }
            }
        }
        public bool RegisterForIMCall
        {
            get
            {
                if (DefaultUserSetting.GetRegisterForIMCall() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetRegisterForIMCall() != value)
                {
                    DefaultUserSetting.SetRegisterForIMCall(value);
                    this.RaisePropertyChanged("RegisterForIMCall");
                }
            }
        }
        public bool ModifyUserPresence
        {
            get
            {
                if (DefaultUserSetting.GetModifyUserPresence() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetModifyUserPresence() != value)
                {
                    DefaultUserSetting.SetModifyUserPresence(value);
                    this.RaisePropertyChanged("ModifyUserPresence");
                }
            }
        }
        public bool PhoneOnlyPresence
        {
            get
            {
                if (DefaultUserSetting.GetPhoneOnlyPresence() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetPhoneOnlyPresence() != value)
                {
                    DefaultUserSetting.SetPhoneOnlyPresence(value);
                    this.RaisePropertyChanged("PhoneOnlyPresence");
                }
            }
        }
        public bool CallOnlyPresence
        {
            get
            {
                if (DefaultUserSetting.GetCallOnlyPresence() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetCallOnlyPresence() != value)
                {
                    DefaultUserSetting.SetCallOnlyPresence(value);
                    this.RaisePropertyChanged("CallOnlyPresence");
                }
            }
        }
        public bool ForwardRetargetedForwardingCall
        {
            get
            {
                if (DefaultUserSetting.GetForwardRetargetedForwardingCall() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetForwardRetargetedForwardingCall() != value)
                {
                    DefaultUserSetting.SetForwardRetargetedForwardingCall(value);
                    this.RaisePropertyChanged("ForwardRetargetedForwardingCall");
                }
            }
        }
        public bool ForwardRetargetedTeamCall
        {
            get
            {
                if (DefaultUserSetting.GetForwardRetargetedTeamCall() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetForwardRetargetedTeamCall() != value)
                {
                    DefaultUserSetting.SetForwardRetargetedTeamCall(value);
                    this.RaisePropertyChanged("ForwardRetargetedTeamCall");
                }
            }
        }
        public bool ForwardRetargetedDelegationCall
        {
            get
            {
                if (DefaultUserSetting.GetForwardRetargetedDelegationCall() == true)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (DefaultUserSetting.GetForwardRetargetedDelegationCall() != value)
                {
                    DefaultUserSetting.SetForwardRetargetedDelegationCall(value);
                    this.RaisePropertyChanged("ForwardRetargetedDelegationCall");
                }
            }
        }
        /// <summary>
        /// No range check is done here; zero and negative values are stored as given.
        /// </summary>
        public int PhoneOfflineTimer
        {
            get
            {
                return DefaultUserSetting.GetPhoneOfflineTimer();
            }
            set
            {
                if (DefaultUserSetting.GetPhoneOfflineTimer() != value)
                {
                    DefaultUserSetting.SetPhoneOfflineTimer(value);
                    this.RaisePropertyChanged("PhoneOfflineTimer");
                }
            }
        }
        /// <summary>
        /// Drives the confirmation shown after Save. Only a change from false to true starts a
        /// timer, so setting true while it is already true starts nothing, and two saves within two
        /// seconds close the popup two seconds after the first one.
        /// </summary>
        public bool PopupWindowOpen
        {
            set
            {
                if (m_bPopupWindowOpen != value)
                {
                    m_bPopupWindowOpen = value;
                    this.RaisePropertyChanged("PopupWindowOpen");
                    if (value)
                    {
                        // A new timer is made for each opening. For example, if it is set true at
                        // t=0, tick fires at t=2 s and sets the flag back to false.
                        DispatcherTimer dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 2);
                        dispatcherTimer.Tick += this.tick;
                        dispatcherTimer.Start();
                    }
                }
            }
            get
            {
                return m_bPopupWindowOpen;
            }
        }
        /// <summary>
        /// Stops the timer before clearing the flag, so it fires only once. Setting false goes
        /// through the setter, which raises the notice and starts no timer because the value is
        /// false.
        /// </summary>
        private void tick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer).Stop();
            PopupWindowOpen = false;
        }

        private RelayCommand<string> saveCommand;
        /// <summary>
        /// Created on first read and reused after that, so the view binds to one instance; Save
        /// ignores the string parameter.
        /// </summary>
        public RelayCommand<string> SaveCommand
        {
            get
            {
                if (saveCommand == null)
                {
                    saveCommand = new RelayCommand<string>(Save);
                }

                return saveCommand;
            }
        }
        private RelayCommand<string> cancelCommand;
        /// <summary>
        /// Created lazily like SaveCommand; Cancel also ignores its string parameter.
        /// </summary>
        public RelayCommand<string> CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand<string>(Cancel);
                }

                return cancelCommand;
            }
        }

        /// <summary>
        /// Adds nothing to the base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
        }

        /// <summary>
        /// Initialized here so the wrappers have an instance to read before any load.
        /// </summary>
        private DefaultUser _defaultUserSetting = new DefaultUser();
        private void Save(string s)
        {
            // Publish a copy of the edited values as the global default before the file is
            // written, so later edits stay out of it until the next save. Even if the write below
            // fails or times out, the rest of the app already sees the new values.
            DefaultUser.GlobalDefaultUserSettings = new DefaultUser(DefaultUserSetting);
            // Uses FileMode.Create. LoadSettings builds the same path, so the file name must match
            // in both places. If TryOpen returns false within 20 seconds, nothing is serialized
            // and the method carries on as after a write.
            using (SafeFileStream sfs = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
            {
                if (sfs.TryOpen(new TimeSpan(0, 0, 20)))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DefaultUser));
                    // Serializes the live instance, not the copy published above; both hold the
                    // same values at this point.
                    serializer.Serialize(sfs.UnderlyingStream, DefaultUserSetting);
                    sfs.Close();
                }
            }
            // Sent with a null first argument, whether or not the write happened.
            GenericAppMessage.Send(null, MessageType.UserRefresh);
            // Starts the two-second confirmation.
            PopupWindowOpen = true;
        }
        private void Cancel(string s)
        {
            // Reloads the stored defaults into a new instance, as the other settings pages do.
            DefaultUserSetting = new DefaultUser();
            // If the file is missing or unreadable, the form keeps the new instance from the line
            // above, so the edits are discarded either way.
            LoadSettings();
        }

        /// <summary>
        /// Replaces DefaultUserSetting from the XML file when the file exists. The result goes
        /// through the property setter, so a successful load refreshes every bound field. Any
        /// exception from opening or deserializing is caught and leaves the current instance in
        /// place.
        /// </summary>
        internal void LoadSettings()
        {
            if (File.Exists(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml")))
            {
                try
                {
                    using (SafeFileStream sfs = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        // If the file cannot be opened within 20 seconds, the current instance
                        // stays and is still published below.
                        if (sfs.TryOpen(new TimeSpan(0, 0, 20)))
                        {
                            XmlSerializer deserializer = new XmlSerializer(typeof(DefaultUser));
                            // The cast assumes the file holds a serialized DefaultUser; anything
                            // else throws and is caught below.
                            DefaultUserSetting = (DefaultUser)deserializer.Deserialize(sfs.UnderlyingStream);
                            sfs.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Runs even when reading failed. In that case a copy of the instance already held,
                // or of the initial new DefaultUser, becomes the global default.
                DefaultUser.GlobalDefaultUserSettings = new DefaultUser(DefaultUserSetting);
            }
            else
            {
                // When the file is absent, only this message is written. Neither
                // DefaultUserSetting nor the global default changes, so the previous values stay
                // in effect.
                LANRORIA.Lync.OMSip2Lync.Helpers.Helper.WriteOutput(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml") + " NOT FOUND");
            }
        }
    }
}
