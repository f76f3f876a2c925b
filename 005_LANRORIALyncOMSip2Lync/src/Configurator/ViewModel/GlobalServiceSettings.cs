/*
 * Presents one editable server Settings object to a WPF view and persists it. Each bindable
 * property reads and writes a field of the object held in DefaultServerSetting and raises its own
 * change notification. Save writes that object and copies its registrar and gateway values into
 * the shared default-user settings, which it serializes to XML. It then broadcasts refresh
 * messages and shows a confirmation popup that a DispatcherTimer closes after two seconds. Cancel
 * and LoadSettings both discard the current object by loading a fresh one and assigning it through
 * the DefaultServerSetting setter, which re-raises notifications for all the wrapper names.
 */
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.IO;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// The view binds to the wrapper properties and commands below rather than to the Settings
    /// object directly, so a field only reaches the UI once it has a wrapper here.
    /// </summary>
    public class GlobalServiceSettings : ViewModelBase
    {
        /// <summary>
        /// Raised by the DefaultServerSetting setter when the whole Settings object is replaced.
        /// </summary>
        public const string DefaultServerSettingPropertyName = "DefaultServerSetting";

        /// <summary>
        /// Starts as an unloaded Settings instance, so until LoadSettings or Cancel runs, every
        /// wrapper shows that instance's initial values. The wrappers dereference this object
        /// without a null check, so it has to stay non-null.
        /// </summary>
        private Settings _defaultServerSetting = new Settings();

        public Settings DefaultServerSetting
        {
            get
            {
                return _defaultServerSetting;
            }

            set
            {
                // The early return means assigning the object already held (as judged by ==)
                // raises no notifications at all.
                if (_defaultServerSetting == value)
                {
                    return;
                }

                Settings oldValue = _defaultServerSetting;
                _defaultServerSetting = value;

                // Swapping the whole settings object changes every value the wrapper properties
                // read, so each bound name is raised here. A new wrapper property needs its name
                // added to this list, or its control keeps showing the old object's value after
                // Cancel or LoadSettings.
                RaisePropertyChanged(DefaultServerSettingPropertyName);
                RaisePropertyChanged("TrustedAppPort");
                RaisePropertyChanged("GatewayPort");
                RaisePropertyChanged("GatewayFqdn");
                RaisePropertyChanged("RegistrarPort");
                RaisePropertyChanged("ApplicationID");
                RaisePropertyChanged("ApplicationPoolID");
                RaisePropertyChanged("TrustedAppComputerFQDN");
                RaisePropertyChanged("TrustedAppComputerGRUU");
                RaisePropertyChanged("CertificateFriendlyName");
                RaisePropertyChanged("TrustedAppEpOwnerURI");
                RaisePropertyChanged("RegistrarFQDN");
                RaisePropertyChanged("AppDataPath");
                RaisePropertyChanged("ApplicationPlatformName");
                RaisePropertyChanged("ApplicationLocalhostFqdn");

                RaisePropertyChanged("AppEndpointPort");
                RaisePropertyChanged("CryptedGateway");
                RaisePropertyChanged("ConnectionContextLync2Gateway");
                RaisePropertyChanged("ConnectionContextGateway2Lync");
                RaisePropertyChanged("UseGatewayEndpointProxy");
                RaisePropertyChanged("EarlyMediaEnabled");
            }
        }

        /// <summary>
        /// AppEndpointPort is computed from this value, so its setter raises both names; without
        /// the second one the derived port would stay stale in the UI.
        /// </summary>
        public int TrustedAppPort
        {
            get
            {
                return DefaultServerSetting.TrustedAppPort;
            }

            set
            {
                // Unchanged values return before any notification, which keeps two-way bindings
                // from looping on their own update.
                if (DefaultServerSetting.TrustedAppPort == value)
                {
                    return;
                }

                int oldValue = DefaultServerSetting.TrustedAppPort;
                DefaultServerSetting.TrustedAppPort = value;
                RaisePropertyChanged("TrustedAppPort");
                RaisePropertyChanged("AppEndpointPort");
            }
        }

        public int GatewayPort
        {
            get
            {
                return DefaultServerSetting.GatewayPort;
            }

            set
            {
                if (DefaultServerSetting.GatewayPort == value)
                {
                    return;
                }

                int oldValue = DefaultServerSetting.GatewayPort;
                DefaultServerSetting.GatewayPort = value;
                RaisePropertyChanged("GatewayPort");
            }
        }

        /// <summary>
        /// Save copies this value into the default-user settings through SetServerPort.
        /// </summary>
        public int RegistrarPort
        {
            get
            {
                return DefaultServerSetting.RegistrarPort;
            }

            set
            {
                if (DefaultServerSetting.RegistrarPort == value)
                {
                    return;
                }

                int oldValue = DefaultServerSetting.RegistrarPort;
                DefaultServerSetting.RegistrarPort = value;
                RaisePropertyChanged("RegistrarPort");
            }
        }

        /// <summary>
        /// Save copies this value into the default-user settings as ServerFqdn.
        /// </summary>
        public string RegistrarFQDN
        {
            get
            {
                return DefaultServerSetting.RegistrarFQDN;
            }

            set
            {
                if (DefaultServerSetting.RegistrarFQDN == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.RegistrarFQDN;
                DefaultServerSetting.RegistrarFQDN = value;
                RaisePropertyChanged("RegistrarFQDN");
            }
        }

        /// <summary>
        /// Save copies this value into the default-user settings under the same name; GatewayPort
        /// is passed on through SetGatewayPort.
        /// </summary>
        public string GatewayFqdn
        {
            get
            {
                return DefaultServerSetting.GatewayFqdn;
            }

            set
            {
                if (DefaultServerSetting.GatewayFqdn == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.GatewayFqdn;
                DefaultServerSetting.GatewayFqdn = value;
                RaisePropertyChanged("GatewayFqdn");
            }
        }

        public string ApplicationID
        {
            get
            {
                return DefaultServerSetting.ApplicationID;
            }

            set
            {
                if (DefaultServerSetting.ApplicationID == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.ApplicationID;
                DefaultServerSetting.ApplicationID = value;
                RaisePropertyChanged("ApplicationID");
            }
        }

        public string ApplicationPoolID
        {
            get
            {
                return DefaultServerSetting.ApplicationPoolID;
            }

            set
            {
                if (DefaultServerSetting.ApplicationPoolID == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.ApplicationPoolID;
                DefaultServerSetting.ApplicationPoolID = value;
                RaisePropertyChanged("ApplicationPoolID");
            }
        }

        public string TrustedAppComputerFQDN
        {
            get
            {
                return DefaultServerSetting.TrustedAppComputerFQDN;
            }

            set
            {
                if (DefaultServerSetting.TrustedAppComputerFQDN == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.TrustedAppComputerFQDN;
                DefaultServerSetting.TrustedAppComputerFQDN = value;
                RaisePropertyChanged("TrustedAppComputerFQDN");
            }
        }

        public string TrustedAppComputerGRUU
        {
            get
            {
                return DefaultServerSetting.TrustedAppComputerGRUU;
            }

            set
            {
                if (DefaultServerSetting.TrustedAppComputerGRUU == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.TrustedAppComputerGRUU;
                DefaultServerSetting.TrustedAppComputerGRUU = value;
                RaisePropertyChanged("TrustedAppComputerGRUU");
            }
        }

        public string CertificateFriendlyName
        {
            get
            {
                return DefaultServerSetting.CertificateFriendlyName;
            }

            set
            {
                if (DefaultServerSetting.CertificateFriendlyName == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.CertificateFriendlyName;
                DefaultServerSetting.CertificateFriendlyName = value;
                RaisePropertyChanged("CertificateFriendlyName");
            }
        }

        public string TrustedAppEpOwnerURI
        {
            get
            {
                return DefaultServerSetting.TrustedAppEpOwnerURI;
            }

            set
            {
                if (DefaultServerSetting.TrustedAppEpOwnerURI == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.TrustedAppEpOwnerURI;
                DefaultServerSetting.TrustedAppEpOwnerURI = value;
                RaisePropertyChanged("TrustedAppEpOwnerURI");
            }
        }

        public string AppDataPath
        {
            get
            {
                return DefaultServerSetting.AppDataPath;
            }

            set
            {
                if (DefaultServerSetting.AppDataPath == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.AppDataPath;
                DefaultServerSetting.AppDataPath = value;
                RaisePropertyChanged("AppDataPath");
            }
        }

        public string ApplicationPlatformName
        {
            get
            {
                return DefaultServerSetting.ApplicationPlatformName;
            }

            set
            {
                if (DefaultServerSetting.ApplicationPlatformName == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.ApplicationPlatformName;
                DefaultServerSetting.ApplicationPlatformName = value;
                RaisePropertyChanged("ApplicationPlatformName");
            }
        }

        public string ApplicationLocalhostFqdn
        {
            get
            {
                return DefaultServerSetting.ApplicationLocalhostFqdn;
            }

            set
            {
                if (DefaultServerSetting.ApplicationLocalhostFqdn == value)
                {
                    return;
                }

                string oldValue = DefaultServerSetting.ApplicationLocalhostFqdn;
                DefaultServerSetting.ApplicationLocalhostFqdn = value;
                RaisePropertyChanged("ApplicationLocalhostFqdn");
            }
        }

        /// <summary>
        /// Save passes this flag to the default-user settings through SetCryptedGateway.
        /// </summary>
        public bool CryptedGateway
        {
            get
            {
                return DefaultServerSetting.CryptedGateway;
            }

            set
            {
                if (DefaultServerSetting.CryptedGateway == value)
                {
                    return;
                }

                bool oldValue = DefaultServerSetting.CryptedGateway;
                DefaultServerSetting.CryptedGateway = value;
                RaisePropertyChanged("CryptedGateway");
            }
        }

        /// <summary>
        /// Derived from TrustedAppPort rather than stored, so no Settings field backs it; for
        /// example, a TrustedAppPort of 6000 shows 6001 here.
        /// </summary>
        public int AppEndpointPort
        {
            get
            {
                return DefaultServerSetting.TrustedAppPort + 1;
            }

            set
            {
            }
        }

        public bool ConnectionContextLync2Gateway
        {
            get
            {
                return DefaultServerSetting.ConnectionContextLync2Gateway;
            }

            set
            {
                if (DefaultServerSetting.ConnectionContextLync2Gateway == value)
                {
                    return;
                }

                bool oldValue = DefaultServerSetting.ConnectionContextLync2Gateway;
                DefaultServerSetting.ConnectionContextLync2Gateway = value;
                RaisePropertyChanged("ConnectionContextLync2Gateway");
            }
        }

        public bool ConnectionContextGateway2Lync
        {
            get
            {
                return DefaultServerSetting.ConnectionContextGateway2Lync;
            }

            set
            {
                if (DefaultServerSetting.ConnectionContextGateway2Lync == value)
                {
                    return;
                }

                bool oldValue = DefaultServerSetting.ConnectionContextGateway2Lync;
                DefaultServerSetting.ConnectionContextGateway2Lync = value;
                RaisePropertyChanged("ConnectionContextGateway2Lync");
            }
        }

        public bool UseGatewayEndpointProxy
        {
            get
            {
                return DefaultServerSetting.UseGatewayEndpointProxy;
            }

            set
            {
                if (DefaultServerSetting.UseGatewayEndpointProxy == value)
                {
                    return;
                }

                bool oldValue = DefaultServerSetting.UseGatewayEndpointProxy;
                DefaultServerSetting.UseGatewayEndpointProxy = value;
                RaisePropertyChanged("UseGatewayEndpointProxy");
            }
        }

        /// <summary>
        /// The view-model name differs from the Settings field it wraps (UcmaEarlyMediaEnabled), so
        /// notifications use "EarlyMediaEnabled" to match this property.
        /// </summary>
        public bool EarlyMediaEnabled
        {
            get
            {
                return DefaultServerSetting.UcmaEarlyMediaEnabled;
            }

            set
            {
                if (DefaultServerSetting.UcmaEarlyMediaEnabled == value)
                {
                    return;
                }

                bool oldValue = DefaultServerSetting.UcmaEarlyMediaEnabled;
                DefaultServerSetting.UcmaEarlyMediaEnabled = value;
                RaisePropertyChanged("EarlyMediaEnabled");
            }
        }

        /// <summary>
        /// Does not load anything; callers populate the settings through LoadSettings.
        /// </summary>
        public GlobalServiceSettings()
        {
        }

        public override void Cleanup()
        {
            // Clean up if needed
            base.Cleanup();
        }

        /// <summary>
        /// Created lazily on the first read of SaveCommand and then cached, so every binding
        /// receives the same command instance.
        /// </summary>
        private GalaSoft.MvvmLight.Command.RelayCommand<string> saveCommand;

        /// <summary>
        /// Gets the SaveCommand.
        /// </summary>
        public RelayCommand<string> SaveCommand
        {
            // The string command parameter is accepted but not read by Save, Cancel or
            // ShowGatewayPassword.
            get
            {
                if (saveCommand == null)
                {
                    saveCommand = new RelayCommand<string>(Save);
                }

                return saveCommand;
            }
        }

        private GalaSoft.MvvmLight.Command.RelayCommand<string> cancelCommand;

        /// <summary>
        /// Gets the CancelCommand.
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

        private RelayCommand<string> gatewayPasswordCommand;

        /// <summary>
        /// Gets the GatewayPasswordCommand.
        /// </summary>
        public RelayCommand<string> GatewayPasswordCommand
        {
            get
            {
                if (gatewayPasswordCommand == null)
                {
                    gatewayPasswordCommand = new RelayCommand<string>(ShowGatewayPassword);
                }

                return gatewayPasswordCommand;
            }
        }

        /// <summary>
        /// Drives the save-confirmation popup; it is true from Save until the timer started in the
        /// setter fires.
        /// </summary>
        private bool m_bPopupWindowOpen = false;

        public bool PopupWindowOpen
        {
            get { return m_bPopupWindowOpen; }
            set
            {
                if (m_bPopupWindowOpen == value)
                {
                    return;
                }

                bool oldvalue = m_bPopupWindowOpen;
                m_bPopupWindowOpen = value;
                RaisePropertyChanged("PopupWindowOpen");

                // Only a change to true starts a timer. The timer's own reset to false takes this
                // setter's other branch, so it never schedules another one.
                if (value)
                {
                    // A new timer is created on each opening and detaches nothing afterwards; tick
                    // stops it so it fires once.
                    var dt = new DispatcherTimer();
                    dt.Interval = new TimeSpan(0, 0, 0, 2, 0); //Time Interval is two sec
                    dt.Tick += tick;
                    dt.Start();
                }
            }
        }

        /// <summary>
        /// Runs once per opening. The sender is the timer created in the PopupWindowOpen setter,
        /// and stopping it keeps it from closing a later popup on its next interval.
        /// </summary>
        private void tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();
            // Goes through the property so the binding sees the popup close.
            PopupWindowOpen = false;
        }

        /// <summary>
        /// Order matters: the server settings are saved first, then the derived user defaults are
        /// updated and written, then refresh messages go out, and the popup is shown last.
        /// </summary>
        private void Save(string s)
        {
            // Persists the edited object itself, including fields that have no copy in the
            // default-user settings.
            DefaultServerSetting.Save();

            // With no global default-user settings loaded, the user-defaults file is left
            // untouched, but the refresh messages and popup below still happen.
            if (DefaultUser.GlobalDefaultUserSettings != null)
            {
                // Registrar values are renamed on the way across: RegistrarFQDN becomes ServerFqdn
                // and RegistrarPort goes to SetServerPort.
                DefaultUser.GlobalDefaultUserSettings.ServerFqdn = DefaultServerSetting.RegistrarFQDN;
                DefaultUser.GlobalDefaultUserSettings.SetServerPort(DefaultServerSetting.RegistrarPort);
                DefaultUser.GlobalDefaultUserSettings.GatewayFqdn = DefaultServerSetting.GatewayFqdn;
                DefaultUser.GlobalDefaultUserSettings.SetGatewayPort(DefaultServerSetting.GatewayPort);
                DefaultUser.GlobalDefaultUserSettings.SetCryptedGateway(DefaultServerSetting.CryptedGateway);

                // The target folder comes from Settings.Default.AppDataPath, not from the
                // AppDataPath being edited, so a changed AppDataPath takes effect on this path
                // only once Settings.Default reflects it. FileMode.Create replaces any existing
                // file.
                using (SafeFileStream writer = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // The 20-second TimeSpan is handed to TryOpen. When it returns false,
                    // serialization is skipped and nothing is reported to the user.
                    if (writer.TryOpen(new TimeSpan(0, 0, 20)))
                    {
                        XmlSerializer serializer2 = new XmlSerializer(typeof(DefaultUser));
                        serializer2.Serialize(writer.UnderlyingStream, DefaultUser.GlobalDefaultUserSettings);
                        writer.Close();
                    }
                }
            }

            // Sent without a payload so that listeners reload license and user data after the
            // defaults on disk have changed.
            GenericAppMessage.Send(null, MessageType.LicenseRefresh);
            GenericAppMessage.Send(null, MessageType.UserRefresh);
            // Starts the two-second confirmation; see the PopupWindowOpen setter.
            PopupWindowOpen = true;
        }

        /// <summary>
        /// Discards unsaved edits by loading stored settings into a new object rather than
        /// reverting fields one by one. Assigning through DefaultServerSetting then raises every
        /// bound name so the controls show the loaded values.
        /// </summary>
        private void Cancel(string s)
        {
            Settings SharedSettings = new Settings();
            SharedSettings.Load();
            // Assigning the field directly here would skip the notifications and leave the form
            // showing the discarded edits.
            DefaultServerSetting = SharedSettings;
        }

        /// <summary>
        /// Opens the gateway password window modally, so this command blocks until it closes; the
        /// using block disposes the window afterwards.
        /// </summary>
        private void ShowGatewayPassword(string s)
        {
            using (GatewayPassword CryptedGatewayPasswordView = new GatewayPassword())
            {
                CryptedGatewayPasswordView.ShowDialog();
            }
        }

        /// <summary>
        /// Performs the same load-and-swap steps as Cancel, so it also raises notifications for
        /// every wrapper property.
        /// </summary>
        internal void LoadSettings()
        {
            Settings SharedSettings = new Settings();
            SharedSettings.Load();
            DefaultServerSetting = SharedSettings;
        }
    }
}
