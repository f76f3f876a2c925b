/*
 * Keeps one lazily created instance of the main window and of each configurator view in static
 * fields, so every caller of a property gets the same object for the life of the application. An
 * instance is built on the first read of its property and is never replaced or released
 * afterwards. Anything an instance holds, such as its DataContext or, for UsersList, its folder
 * dialog, therefore carries over between uses. Nothing creates these views ahead of time, so the
 * first read pays the cost of constructing the control.
 */
namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    public static class ViewHolder
    {
        /// <summary>
        /// Each backing field stays null until its property is first read, and no code here clears
        /// it afterwards.
        /// </summary>
        private static MainWindow mainView;

        private static UsersList usersView;

        private static Service serviceView;

        private static LogsService logSvcView;

        private static LogsConfig logCfgView;

        private static GlobalUserSettings globalUserSettingsView;

        private static GlobalServiceSettings globalServiceSettingsView;

        private static PresenceCalledPartyNumbers presenceCalledPartyNumbersView;

        private static LyncInstall lyncInstallationView;

        private static LyncProv lyncProvisioningView;

        private static LyncRemoval lyncRemovalView;

        private static About aboutView;

        private static SdpUsage sdpUseView;

        /// <summary>
        /// Null-check-then-create pattern shared by every property here: the first read constructs
        /// the object, and later reads return the stored one.
        /// </summary>
        public static MainWindow StaticMainView
        {
            get
            {
                if (mainView == null)
                {
                    mainView = new MainWindow();
                }

                return mainView;
            }
        }

        /// <summary>
        /// Because this single UsersList is reused, its Loaded and Unloaded handlers can run again
        /// each time it enters or leaves the visual tree, registering and removing its message
        /// handlers each time.
        /// </summary>
        public static UsersList StaticUsersView
        {
            get
            {
                if (usersView == null)
                {
                    usersView = new UsersList();
                }

                return usersView;
            }
        }

        public static Service StaticServiceView
        {
            get
            {
                if (serviceView == null)
                {
                    serviceView = new Service();
                }

                return serviceView;
            }
        }

        public static LogsService StaticLogsServiceView
        {
            get
            {
                if (logSvcView == null)
                {
                    logSvcView = new LogsService();
                }

                return logSvcView;
            }
        }

        public static LogsConfig StaticLogsConfigView
        {
            get
            {
                if (logCfgView == null)
                {
                    logCfgView = new LogsConfig();
                }

                return logCfgView;
            }
        }

        public static SdpUsage StaticSdpUsageView
        {
            get
            {
                if (sdpUseView == null)
                {
                    sdpUseView = new SdpUsage();
                }

                return sdpUseView;
            }
        }

        public static GlobalUserSettings StaticGlobalUserSettingsView
        {
            get
            {
                if (globalUserSettingsView == null)
                {
                    globalUserSettingsView = new GlobalUserSettings();
                }

                return globalUserSettingsView;
            }
        }

        public static GlobalServiceSettings StaticGlobalServiceSettingsView
        {
            get
            {
                if (globalServiceSettingsView == null)
                {
                    globalServiceSettingsView = new GlobalServiceSettings();
                }

                return globalServiceSettingsView;
            }
        }

        public static PresenceCalledPartyNumbers StaticPresenceCalledPartyNumbersView
        {
            get
            {
                if (presenceCalledPartyNumbersView == null)
                {
                    presenceCalledPartyNumbersView = new PresenceCalledPartyNumbers();
                }

                return presenceCalledPartyNumbersView;
            }
        }

        public static LyncInstall StaticLyncInstallationView
        {
            get
            {
                if (lyncInstallationView == null)
                {
                    lyncInstallationView = new LyncInstall();
                }

                return lyncInstallationView;
            }
        }

        public static LyncProv StaticLyncProvisioningView
        {
            get
            {
                if (lyncProvisioningView == null)
                {
                    lyncProvisioningView = new LyncProv();
                }

                return lyncProvisioningView;
            }
        }

        public static LyncRemoval StaticLyncRemovalView
        {
            get
            {
                if (lyncRemovalView == null)
                {
                    lyncRemovalView = new LyncRemoval();
                }

                return lyncRemovalView;
            }
        }

        /// <summary>
        /// Same lazy pattern as the other properties: the About view is built on the first read and
        /// reused after that.
        /// </summary>
        public static About AboutView
        {
            get
            {
                if (aboutView == null)
                {
                    aboutView = new About();
                }

                return aboutView;
            }
        }
    }
}
