/*
 * Backs the configurator's main window. It holds tab-visibility and enablement flags,
 * progress-display state and a selected tree path for data binding, and exposes one lazily created
 * RelayCommand<string> per ribbon button. Nearly every command handler first asks for a main
 * screen change through SwitchView and then broadcasts a RibbonButtonClicked message carrying the
 * button's string parameter and a MessageType, so the actual work happens in whatever receives
 * those messages. The two log handlers differ: when MsiInterop.MsiLocateComponent yields a path
 * for a fixed component identifier, they launch that path as a separate process with a log file as
 * its argument instead of switching screens. Cleanup frees cmdlet resources and the shared log
 * before the base cleanup, and Exit shuts the WPF application down.
 */
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.Helpers;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Diagnostics;
using System.IO;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {

        /// <summary>
        /// The <see cref="UsersGroupTabVisible" /> property's name.
        /// </summary>
        public const string UsersGroupVisiblePropertyName = "UsersGroupTabVisible";

        /// <summary>
        /// Starts true, while the service and preparation tab flags start false. The name raised on
        /// change is the constant's value "UsersGroupTabVisible", which matches the property rather
        /// than the constant's own name; bindings react only to that property name, so the string
        /// must stay in step with the property.
        /// </summary>
        private bool _usersGroupvisible = true;
        /// <summary>
        /// Sets and gets the UsersGroupTabVisible property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool UsersGroupTabVisible
        {
            get
            {
                return _usersGroupvisible;
            }

            set
            {
                // An equal value returns early, so assigning the current value raises no
                // PropertyChanged and bound elements are not refreshed. The same guard is used by
                // every tab and enablement property here, unlike the progress properties further
                // down.
                if (_usersGroupvisible == value)
                {
                    return;
                }

                var oldValue = _usersGroupvisible;
                _usersGroupvisible = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(UsersGroupVisiblePropertyName);
            }
        }


        /// <summary>
        /// The <see cref="ServiceGroupTabVisible" /> property's name.
        /// </summary>
        public const string ServiceGroupVisiblePropertyName = "ServiceGroupTabVisible";

        /// <summary>
        /// Starts false, like _lyncPrepareGroupTabVisible; only the users tab flag starts true.
        /// </summary>
        private bool _serviceGroupVisible = false;
        /// <summary>
        /// Sets and gets the ServiceGroupTabVisible property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool ServiceGroupTabVisible
        {
            get
            {
                return _serviceGroupVisible;
            }

            set
            {
                // Same compare, assign, notify order as UsersGroupTabVisible: the field is updated
                // before RaisePropertyChanged, so a handler that reads the property during
                // notification already sees the new value.
                if (_serviceGroupVisible == value)
                {
                    return;
                }

                var oldValue = _serviceGroupVisible;
                _serviceGroupVisible = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(ServiceGroupVisiblePropertyName);
            }
        }

        /// <summary>
        /// The <see cref="LyncPrepareGroupTabVisible" /> property's name.
        /// </summary>
        public const string LyncPrepareGroupTabVisiblePropertyName = "LyncPrepareGroupTabVisible";

        /// <summary>
        /// Raised under LyncPrepareGroupTabVisiblePropertyName, whose value matches this property's
        /// name exactly.
        /// </summary>
        private bool _lyncPrepareGroupTabVisible = false;

        /// <summary>
        /// Sets and gets the LyncPrepareGroupTabVisible property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool LyncPrepareGroupTabVisible
        {
            get
            {
                return _lyncPrepareGroupTabVisible;
            }

            set
            {
                if (_lyncPrepareGroupTabVisible == value)
                {
                    return;
                }

                var oldValue = _lyncPrepareGroupTabVisible;
                _lyncPrepareGroupTabVisible = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(LyncPrepareGroupTabVisiblePropertyName);
            }
        }



        /// <summary>
        /// The <see cref="ServiceEnabled" /> property's name.
        /// </summary>
        public const string ServiceEnabledPropertyName = "ServiceEnabled";

        /// <summary>
        /// The three enablement flags all default to true and follow the same guarded setter
        /// pattern as the tab flags above.
        /// </summary>
        private bool _serviceEnabled = true;
        /// <summary>
        /// Sets and gets the ServiceEnabled property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool ServiceEnabled
        {
            get
            {
                return _serviceEnabled;
            }

            set
            {
                if (_serviceEnabled == value)
                {
                    return;
                }

                var oldValue = _serviceEnabled;
                _serviceEnabled = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(ServiceEnabledPropertyName);
            }
        }

        /// <summary>
        /// The <see cref="UsersEnabled" /> property's name.
        /// </summary>
        public const string UsersEnabledPropertyName = "UsersEnabled";

        /// <summary>
        /// UsersEnabled, ServiceEnabled and LyncEnabled are independent of the tab visibility
        /// flags; nothing in this class changes one of them when another changes.
        /// </summary>
        private bool _usersEnabled = true;
        /// <summary>
        /// Sets and gets the UsersEnabled property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool UsersEnabled
        {
            get
            {
                return _usersEnabled;
            }

            set
            {
                if (_usersEnabled == value)
                {
                    return;
                }

                var oldValue = _usersEnabled;
                _usersEnabled = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(UsersEnabledPropertyName);
            }
        }

        /// <summary>
        /// The <see cref="LyncEnabled" /> property's name.
        /// </summary>
        public const string LyncEnabledPropertyName = "LyncEnabled";

        private bool _lyncEnabled = true;
        /// <summary>
        /// Sets and gets the LyncEnabled property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public bool LyncEnabled
        {
            get
            {
                return _lyncEnabled;
            }

            set
            {
                if (_lyncEnabled == value)
                {
                    return;
                }

                var oldValue = _lyncEnabled;
                _lyncEnabled = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(LyncEnabledPropertyName);
            }
        }

        /// <summary>
        /// Each command property builds its RelayCommand on first read through the null-coalescing
        /// assignment and returns that same instance on every later read. No canExecute delegate is
        /// supplied, so the command stays executable, and the bound button's string parameter goes
        /// straight to the handler.
        /// </summary>
        private RelayCommand<string> switchViewCommand;

        /// <summary>
        /// Gets the SwitchView.
        /// </summary>
        public RelayCommand<string> SwitchViewCommand
        {
            get
            {
                return switchViewCommand
                    ?? (switchViewCommand = new RelayCommand<string>(SwitchView));
            }
        }


        private RelayCommand<string> saveUserCommand;

        /// <summary>
        /// Gets the SaveUser.
        /// </summary>
        public RelayCommand<string> SaveUserCommand
        {
            get
            {
                return saveUserCommand
                    ?? (saveUserCommand = new RelayCommand<string>(SaveUsers));
            }
        }

        private RelayCommand<string> addUserCommand;

        /// <summary>
        /// Gets the AddUser.
        /// </summary>
        public RelayCommand<string> AddUserCommand
        {
            get
            {
                return addUserCommand
                    ?? (addUserCommand = new RelayCommand<string>(AddUser));
            }
        }

        private RelayCommand<string> importUserCommand;

        /// <summary>
        /// Gets the ImportUser.
        /// </summary>
        public RelayCommand<string> ImportUserCommand
        {
            get
            {
                return importUserCommand
                    ?? (importUserCommand = new RelayCommand<string>(ImportUser));
            }
        }

        private RelayCommand<string> editUserCommand;

        /// <summary>
        /// Gets the EditUser.
        /// </summary>
        public RelayCommand<string> EditUserCommand
        {
            get
            {
                return editUserCommand
                    ?? (editUserCommand = new RelayCommand<string>(EditUser));
            }
        }

        private RelayCommand<string> deleteUserCommand;

        /// <summary>
        /// Gets the DeleteUser.
        /// </summary>
        public RelayCommand<string> DeleteUserCommand
        {
            get
            {
                return deleteUserCommand
                    ?? (deleteUserCommand = new RelayCommand<string>(DeleteUser));
            }
        }

        private RelayCommand<string> fileImportCommand;

        /// <summary>
        /// Gets the FileImport.
        /// </summary>
        public RelayCommand<string> FileImportCommand
        {
            get
            {
                return fileImportCommand
                    ?? (fileImportCommand = new RelayCommand<string>(FileImport));
            }
        }

        private RelayCommand<string> fileExportCommand;

        /// <summary>
        /// Gets the FileExport.
        /// </summary>
        public RelayCommand<string> FileExportCommand
        {
            get
            {
                return fileExportCommand
                    ?? (fileExportCommand = new RelayCommand<string>(FileExport));
            }
        }

        private RelayCommand<string> startServiceCommand;

        /// <summary>
        /// Gets the StartService.
        /// </summary>
        public RelayCommand<string> StartServiceCommand
        {
            get
            {
                return startServiceCommand
                    ?? (startServiceCommand = new RelayCommand<string>(StartService));
            }
        }

        private RelayCommand<string> stopServiceCommand;

        /// <summary>
        /// Gets the StopService.
        /// </summary>
        public RelayCommand<string> StopServiceCommand
        {
            get
            {
                return stopServiceCommand
                    ?? (stopServiceCommand = new RelayCommand<string>(StopService));
            }
        }

        private RelayCommand<string> restartServiceCommand;

        /// <summary>
        /// Gets the RestartService.
        /// </summary>
        public RelayCommand<string> RestartServiceCommand
        {
            get
            {
                return restartServiceCommand
                    ?? (restartServiceCommand = new RelayCommand<string>(RestartService));
            }
        }

        private RelayCommand<string> installServiceCommand;

        /// <summary>
        /// Gets the InstallService.
        /// </summary>
        public RelayCommand<string> InstallServiceCommand
        {
            get
            {
                return installServiceCommand
                    ?? (installServiceCommand = new RelayCommand<string>(InstallService));
            }
        }

        private RelayCommand<string> uninstallServiceCommand;

        /// <summary>
        /// Gets the UninstallService.
        /// </summary>
        public RelayCommand<string> UninstallServiceCommand
        {
            get
            {
                return uninstallServiceCommand
                    ?? (uninstallServiceCommand = new RelayCommand<string>(UninstallService));
            }
        }

        /// <summary>
        /// The field serviceLogCommand backs ServiceLogsCommand, and configLogCommand below backs
        /// ConfigLogsCommand; field and property names differ by the trailing s.
        /// </summary>
        private RelayCommand<string> serviceLogCommand;

        /// <summary>
        /// Gets the ServiceLogs.
        /// </summary>
        public RelayCommand<string> ServiceLogsCommand
        {
            get
            {
                return serviceLogCommand
                    ?? (serviceLogCommand = new RelayCommand<string>(ServiceLogs));
            }
        }

        private RelayCommand<string> configLogCommand;

        /// <summary>
        /// Gets the ConfigLogs.
        /// </summary>
        public RelayCommand<string> ConfigLogsCommand
        {
            get
            {
                return configLogCommand
                    ?? (configLogCommand = new RelayCommand<string>(ConfigLogs));
            }
        }

        private RelayCommand<string> checkProvisioningCommand;

        /// <summary>
        /// Gets the CheckProvisioning.
        /// </summary>
        public RelayCommand<string> CheckProvisioningCommand
        {
            get
            {
                return checkProvisioningCommand
                    ?? (checkProvisioningCommand = new RelayCommand<string>(CheckProvisioning));
            }
        }

        private RelayCommand<string> checkRemovalCommand;

        /// <summary>
        /// Gets the CheckRemoval.
        /// </summary>
        public RelayCommand<string> CheckRemovalCommand
        {
            get
            {
                return checkRemovalCommand
                    ?? (checkRemovalCommand = new RelayCommand<string>(CheckRemoval));
            }
        }

        private RelayCommand<string> checkInstallationCommand;

        /// <summary>
        /// Gets the CheckInstallation.
        /// </summary>
        public RelayCommand<string> CheckInstallationCommand
        {
            // The property is named CheckInstallation but is wired to the handler
            // CheckInstallRequirements.
            get
            {
                return checkInstallationCommand
                    ?? (checkInstallationCommand = new RelayCommand<string>(CheckInstallRequirements));
            }
        }

        private RelayCommand<string> addSdpUsageCommand;

        /// <summary>
        /// Gets the AddSdpUsage.
        /// </summary>
        public RelayCommand<string> AddSdpUsageCommand
        {
            get
            {
                return addSdpUsageCommand
                    ?? (addSdpUsageCommand = new RelayCommand<string>(AddSdpUsage));
            }
        }

        private RelayCommand<string> editSdpUsageCommand;

        /// <summary>
        /// Gets the EditSdpUsage.
        /// </summary>
        public RelayCommand<string> EditSdpUsageCommand
        {
            get
            {
                return editSdpUsageCommand
                    ?? (editSdpUsageCommand = new RelayCommand<string>(EditSdpUsage));
            }
        }

        private RelayCommand<string> removeSdpUsageCommand;

        /// <summary>
        /// Gets the RemoveSdpUsage.
        /// </summary>
        public RelayCommand<string> RemoveSdpUsageCommand
        {
            get
            {
                return removeSdpUsageCommand
                    ?? (removeSdpUsageCommand = new RelayCommand<string>(RemoveSdpUsage));
            }
        }

        /// <summary>
        /// Exit takes the string parameter only to match RelayCommand&lt;string&gt;; the handler
        /// ignores it.
        /// </summary>
        private RelayCommand<string> exitCommand;

        /// <summary>
        /// Gets the Exit.
        /// </summary>
        public RelayCommand<string> ExitCommand
        {
            get
            {
                return exitCommand
                    ?? (exitCommand = new RelayCommand<string>(Exit));
            }
        }



        /// <summary>
        /// Progress range and value are plain fields. Their setters raise PropertyChanged on every
        /// assignment, even when the value is unchanged, and accept any int. With the defaults the
        /// range is 0 to 100 and the value starts at 0.
        /// </summary>
        int m_iProgressMin = 0;

        public int ProgressMin
        {
            get
            {
                return m_iProgressMin;
            }
            set
            {
                m_iProgressMin = value;
                RaisePropertyChanged("ProgressMin");
            }
        }

        int m_iProgressMax = 100;

        public int ProgressMax
        {
            get
            {
                return m_iProgressMax;
            }
            set
            {
                m_iProgressMax = value;
                RaisePropertyChanged("ProgressMax");
            }
        }

        int m_iProgressValue = 0;

        public int ProgressValue
        {
            get
            {
                return m_iProgressValue;
            }
            set
            {
                m_iProgressValue = value;
                RaisePropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// Default text for the progress message; it is shown only when ProgressMessageVisible
        /// reads true.
        /// </summary>
        string m_sProgressMessage = "In Progress";

        public string ProgressMessage
        {
            get
            {
                return m_sProgressMessage;
            }
            set
            {
                m_sProgressMessage = value;
                RaisePropertyChanged("ProgressMessage");
            }
        }

        /// <summary>
        /// Master switch for the progress display. It starts false, so ProgressMessageVisible,
        /// ProgressBarVisible and ProgressMinMaxVisible all read false until it is turned on,
        /// whatever their own flags hold.
        /// </summary>
        bool m_bProgressVisible = false;

        public bool ProgressVisible
        {
            get
            {
                return m_bProgressVisible;
            }
            set
            {
                m_bProgressVisible = value;
                // The three sub-properties are computed from this value, so their notifications
                // are raised here too; without them, bound elements would keep the old combined
                // visibility.
                RaisePropertyChanged("ProgressVisible");
                RaisePropertyChanged("ProgressMessageVisible");
                RaisePropertyChanged("ProgressBarVisible");
                RaisePropertyChanged("ProgressMinMaxVisible");

            }
        }

        /// <summary>
        /// Stored flag only; the public getter combines it with ProgressVisible.
        /// </summary>
        bool m_bProgressMessageVisible = true;

        public bool ProgressMessageVisible
        {
            get
            {
                // Effective visibility is the stored flag AND ProgressVisible. Example: with the
                // defaults (true and false) this reads false; once ProgressVisible is set to true
                // it reads true, while ProgressMinMaxVisible stays false because its own flag
                // defaults to false.
                return m_bProgressMessageVisible && ProgressVisible;
            }
            set
            {
                m_bProgressMessageVisible = value;
                RaisePropertyChanged("ProgressMessageVisible");
                // ProgressVisible is also raised, although its value does not depend on this flag.
                RaisePropertyChanged("ProgressVisible");

            }
        }

        bool m_bProgressBarVisible = true;

        public bool ProgressBarVisible
        {
            get
            {
                // Same AND rule as ProgressMessageVisible; the bar flag defaults to true, so the
                // bar follows ProgressVisible unless switched off here.
                return m_bProgressBarVisible && ProgressVisible;
            }
            set
            {
                m_bProgressBarVisible = value;
                RaisePropertyChanged("ProgressBarVisible");
                RaisePropertyChanged("ProgressVisible");
            }
        }

        bool m_bProgressMinMaxVisible = false;

        public bool ProgressMinMaxVisible
        {
            get
            {
                // Defaults to false, so the min/max display stays hidden even while
                // ProgressVisible is true until this flag is set.
                return m_bProgressMinMaxVisible && ProgressVisible;
            }
            set
            {
                m_bProgressMinMaxVisible = value;
                RaisePropertyChanged("ProgressMinMaxVisible");
                RaisePropertyChanged("ProgressVisible");
            }
        }

        /// <summary>
        /// Starts true; in this class it is only stored and notified, and no logic here reads it.
        /// </summary>
        bool m_bProgressContinuous = true;

        public bool ProgressContinuous
        {
            get
            {
                return m_bProgressContinuous;
            }
            set
            {
                m_bProgressContinuous = value;
                RaisePropertyChanged("ProgressContinuous");
            }
        }



        /// <summary>
        /// Starts as "Userlist". The setter notifies only when the new string differs, using the
        /// ordinal comparison of the string != operator, so re-selecting the same path raises
        /// nothing.
        /// </summary>
        string m_sSelectedTreePath = "Userlist";
        public string SelectedTreePath
        {
            get
            {
                return m_sSelectedTreePath;
            }
            set
            {
                if (value != m_sSelectedTreePath)
                {
                    m_sSelectedTreePath = value;
                    RaisePropertyChanged("SelectedTreePath");
                }
            }

        }

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
        }

        /// <summary>
        /// Releases shared resources in order: the cmdlet helper first, then the global log is
        /// disposed and its static reference cleared so later readers of Helper.g_log see null
        /// rather than a disposed object, and last the MVVM Light base Cleanup, which unregisters
        /// this instance from the default Messenger.
        /// </summary>
        public override void Cleanup()
        {
            CmdletHelper.FreeResources();

            if (Helper.g_log != null)
                Helper.g_log.Dispose();
            Helper.g_log = null;

            base.Cleanup();
        }

        /// <summary>
        /// View names compared by SwitchView; currentView is read there, but neither property is
        /// assigned in this class.
        /// </summary>
        public string currentView { get; set; }
        public string nextView { get; set; }

        private void SwitchView(string viewName)
        {
            // A change message goes out only when the requested name differs from currentView;
            // while currentView stays null, every call sends one.
            if (currentView != viewName)
            {
                LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.ChangeMainScreenMessage.Send(viewName);
            }
        }

        #region buttons

        /// <summary>
        /// Each user handler requests the "UsersList" screen first and only then broadcasts the
        /// click with its own user MessageType, passing the button parameter s on unchanged; what
        /// the click does is decided by whatever receives RibbonButtonClicked.
        /// </summary>
        private void SaveUsers(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserSaveClicked);

        }
        private void AddUser(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserNewClicked);

        }
        private void ImportUser(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserImportClicked);

        }
        private void EditUser(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserEditClicked);

        }
        private void DeleteUser(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserDeleteClicked);

        }

        /// <summary>
        /// File export and import follow the same two-step pattern on the "UsersList" screen, each
        /// under its own MessageType.
        /// </summary>
        private void FileExport(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserFileExportClicked);

        }
        private void FileImport(string s)
        {
            SwitchView("UsersList");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.UserFileImportClicked);

        }

        /// <summary>
        /// Each service handler targets the "Service" screen and sends its own MessageType, so
        /// receivers can tell start, stop, restart, install and uninstall apart.
        /// </summary>
        private void StartService(string s)
        {
            SwitchView("Service");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceStartClicked);

        }

        private void StopService(string s)
        {
            SwitchView("Service");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceStopClicked);

        }

        private void RestartService(string s)
        {
            SwitchView("Service");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceRestartClicked);

        }

        private void InstallService(string s)
        {
            SwitchView("Service");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceInstallClicked);

        }

        private void UninstallService(string s)
        {
            SwitchView("Service");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceUninstallClicked);

        }

        /// <summary>
        /// If the component lookup yields a path, that program is launched with today's service log
        /// as its argument and no screen switch happens; otherwise the "ServiceLogs" screen is
        /// requested. In both cases ServiceLogsClicked is broadcast at the end.
        /// </summary>
        private void ServiceLogs(string s)
        {
            //using syslogwin to view log files automatically updates the view
            //otherwise the log viewer screen will have to support reading logs

            string msipath = null;
            // msipath is used only when the lookup returns true; the component identifier is a
            // fixed string passed through unchanged.
            if (MsiInterop.MsiLocateComponent("{088A7886-E25E-434E-A349-1A1FF5C28F2D}", out msipath))
            {
                // Builds AppLogPath\omsip2lync.<n>.log, where n is the weekday number with Sunday
                // moved to 7. Example: DayOfWeek.Sunday is 0, giving omsip2lync.7.log; Wednesday
                // is 3, giving omsip2lync.3.log.
                String logfile = Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppLogPath, "omsip2lync");
                if ((int)DateTime.Now.DayOfWeek == 0)
                {
                    logfile += ".7.";
                }
                else
                {
                    logfile += "." + ((int)DateTime.Now.DayOfWeek).ToString() + ".";
                }

                logfile += "log";

                // When today's file does not exist, nothing is launched and no screen change
                // happens, but the click message at the end still goes out.
                if (File.Exists(logfile))
                {
                    using (Process pro = new Process())
                    {
                        // The log path is wrapped in double quotes so that a path containing
                        // spaces reaches the program as one argument.
                        var pSI = new ProcessStartInfo(msipath, "\"" + logfile + "\"");
                        pro.StartInfo = pSI;
                        try
                        {
                            Helper.WriteOutput("ServiceLogs: " + pSI.FileName);
                            // WaitForExit(2000) returns when the viewer exits or after two
                            // seconds, whichever comes first. Leaving the using block disposes
                            // only the Process object, so a viewer that is still running keeps
                            // running.
                            if (pro.Start())
                            {
                                pro.WaitForExit(2000);
                            }
                            else
                            {
                                Helper.WriteOutput("ServiceLogs: start syslogwin failed");
                            }


                        }
                        catch (Exception ex)
                        {
                            // A start that throws, for example on a missing executable, is logged
                            // rather than propagated, so the click message below is still sent.
                            Helper.WriteOutput(ex);
                        }
                    }
                }
            }
            else
            {
                SwitchView("ServiceLogs");
            }
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ServiceLogsClicked);
        }

        /// <summary>
        /// Same launch-or-switch logic as ServiceLogs, but the file is the configurator's own log
        /// at Helper.g_log.LogFilePath and the fallback screen is "ConfigLogs". Cleanup sets
        /// Helper.g_log to null, so this relies on being called before Cleanup.
        /// </summary>
        private void ConfigLogs(string s)
        {

            string msipath = null;
            if (MsiInterop.MsiLocateComponent("{088A7886-E25E-434E-A349-1A1FF5C28F2D}", out msipath))
            {
                if (File.Exists(Helper.g_log.LogFilePath))
                {
                    using (Process pro = new Process())
                    {
                        // The log path is quoted here for the same reason as in ServiceLogs.
                        var pSI = new ProcessStartInfo(msipath, "\"" + Helper.g_log.LogFilePath + "\"");
                        pro.StartInfo = pSI;
                        try
                        {
                            Helper.WriteOutput("ServiceLogs: " + pSI.FileName);
                            if (pro.Start())
                            {
                                pro.WaitForExit(2000);
                            }
                            else
                            {
                                Helper.WriteOutput("ServiceLogs: start syslogwin failed");
                            }


                        }
                        catch (Exception ex)
                        {
                            // Exceptions from Start are logged and swallowed, so ConfigLogsClicked
                            // is broadcast whether or not the viewer started.
                            Helper.WriteOutput(ex);
                        }
                    }
                }
            }
            else
            {
                SwitchView("ConfigLogs");
            }
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.ConfigLogsClicked);

        }

        /// <summary>
        /// Each Lync preparation handler picks its own screen (installation, provisioning, removal)
        /// together with its own MessageType.
        /// </summary>
        private void CheckInstallRequirements(string s)
        {
            SwitchView("LyncPrepareInstallation");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.LyncPrepareCheckInstallClicked);
        }

        private void CheckProvisioning(string s)
        {
            SwitchView("LyncPrepareProvisioning");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.LyncPrepareCheckProvisioningClicked);
        }

        private void CheckRemoval(string s)
        {
            SwitchView("LyncPrepareRemoval");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.LyncPrepareCheckRemovalClicked);
        }

        /// <summary>
        /// All three SDP usage handlers share the "SdpUsage" screen and differ only in the
        /// MessageType they broadcast.
        /// </summary>
        private void AddSdpUsage(string s)
        {
            SwitchView("SdpUsage");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.SdpUsageAddClicked);
        }
        private void EditSdpUsage(string s)
        {
            SwitchView("SdpUsage");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.SdpUsageEditClicked);
        }

        private void RemoveSdpUsage(string s)
        {
            SwitchView("SdpUsage");
            LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.RibbonButtonClicked.Send(s, LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages.MessageType.SdpUsageRemoveClicked);
        }
        /// <summary>
        /// Ends the WPF application through Application.Current.Shutdown; no screen switch or click
        /// message is sent.
        /// </summary>
        private void Exit(string s)
        {
            System.Windows.Application.Current.Shutdown();
        }

        #endregion

    }
}
