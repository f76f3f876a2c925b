using GalaSoft.MvvmLight.Messaging;
using System;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    /// <summary>
    /// Static class for application wide messages
    /// </summary>
    public static class AppMessages
    {
        /// <summary>
        /// View selection type tokens
        /// </summary>
        public sealed class ViewTypes
        {
            /// <summary>
            /// The token texts differ from some constant names (for example LyncView is
            /// "LyncInstall"), so receivers must compare against these constants, not names built
            /// from them.
            /// </summary>
            public const string UsersListView = @"UsersList";
            public const string UsersSettingsView = @"UsersGlobalSettings";
            public const string ServiceView = @"Service";
            public const string ServiceSettingsView = @"ServiceSettings";
            public const string PresenceCalledPartyNumbersView = @"PresenceCalledPartyNumbers";
            public const string ServiceLogsView = @"ServiceLogs";
            public const string ConfigLogsView = @"ConfigLogs";
            public const string SdpUsageView = @"SdpUsage";
            public const string LyncView = @"LyncInstall";
            public const string LyncInstallView = @"LyncPrepareInstallation";
            public const string LyncProvView = @"LyncPrepareProvisioning";
            public const string LyncRemovalView = @"LyncPrepareRemoval";
            public const string AboutView = @"About";
        };

        /// <summary>
        /// Changes the MainScreen view
        /// </summary>
        public static class ChangeMainScreenMessage
        {
            public static void Send(string screenName)
            {
                // The enum value is the token, so only recipients registered with ChangeMainScreen
                // receive it, even though other string messages share the type.
                Messenger.Default.Send<string>(screenName, AppMessages.MessageType.ChangeMainScreen);
            }   // End of Send

            public static void Register(object recipient, Action<string> action)
            {
                Messenger.Default.Register<string>(recipient, AppMessages.MessageType.ChangeMainScreen, action);
            }   // End of Register

            public static void Unregister(object recipient, Action<string> action)
            {
                // This removes the action from every string registration of the recipient, not
                // only ChangeMainScreen, because no token is passed.
                Messenger.Default.Unregister<string>(recipient, action);
            }   // End of Unregister
        }   // End of ChangeMainScreenMessage class

        /// <summary>
        /// Shows a modal wait screen
        /// </summary>
        public static class ShowWaitScreen
        {
            public static void Send()
            {
                // The payload is an empty string that carries no data; only the
                // ChangeMainScreen-style token selects the handler.
                Messenger.Default.Send<string>(string.Empty, AppMessages.MessageType.ShowWaitScreen);
            }   // End of Send

            public static void Register(object recipient, Action<string> action)
            {
                Messenger.Default.Register<string>(recipient, AppMessages.MessageType.ShowWaitScreen, action);
            }   // End of Register

            public static void Unregister(object recipient, Action<string> action)
            {
                // No token is passed, so this also drops the same action registered for any other
                // string message.
                Messenger.Default.Unregister<string>(recipient, action);
            }   // End of Unregister
        }   // End of ShowWaitScreen class

        /// <summary>
        /// Closes a modal wait screen
        /// </summary>
        public static class CloseWaitScreen
        {
            public static void Send()
            {
                Messenger.Default.Send<string>(string.Empty, AppMessages.MessageType.CloseWaitScreen);
            }   // End of Send

            public static void Register(object recipient, Action<string> action)
            {
                Messenger.Default.Register<string>(recipient, AppMessages.MessageType.CloseWaitScreen, action);
            }   // End of Register

            public static void Unregister(object recipient, Action<string> action)
            {
                Messenger.Default.Unregister<string>(recipient, action);
            }   // End of Unregister
        }   // End of CloseWaitScreen class


        /// <summary>
        /// Ribbon Button Clicked
        /// </summary>
        public static class RibbonButtonClicked
        {
            public static void Send(string s, AppMessages.MessageType eMsgType)
            {
                // The caller picks the token, so any MessageType can be sent as a string; a
                // receiver only gets it if registered with that same enum value boxed as its
                // token.
                Messenger.Default.Send<string>(s, eMsgType);
            }   // End of Send

            public static void Register(object recipient, object token, Action<string> action)
            {
                // The token is an object and must equal the sent MessageType value; a matching
                // string or integer will not match.
                Messenger.Default.Register<string>(recipient, token, action);
            }   // End of Register

            public static void Unregister(object recipient, Action<string> action)
            {
                Messenger.Default.Unregister<string>(recipient, action);
            }   // End of Unregister
        }   // End of RibbonButtonClicked class

        /// <summary>
        /// Generic message
        /// </summary>
        public static class GenericAppMessage
        {
            public static void Send(object o, AppMessages.MessageType eMsgType)
            {
                // A null payload is replaced by a new object so receivers never get null; such a
                // placeholder carries no data.
                if (o == null)
                    o = new object();

                // Sent as object, so only Register<object> handlers for this token receive it;
                // string handlers on the same token do not.
                Messenger.Default.Send<object>(o, eMsgType);
            }   // End of Send

            public static void Register(object recipient, object token, Action<object> action)
            {
                Messenger.Default.Register<object>(recipient, token, action);
            }   // End of Register

            public static void Unregister(object recipient, Action<object> action)
            {
                Messenger.Default.Unregister<object>(recipient, action);
            }   // End of Unregister
        }   // End of GenericAppMessage class

        /// <summary>
        /// Enum with all MessageTypes available
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// Values are used as messenger tokens, so renaming is safe but senders and receivers
            /// must use the same member.
            /// </summary>
            ChangeMainScreen,           // used when the menu has been changed
            ShowWaitScreen,             // used when the WaitBox wants to be shown
            CloseWaitScreen,            // used when the WaitBox wants to be closed
            UserRefresh,                // used to refresh the userlist
            LicenseRefresh,             // used to refresh the license view
            UserNewClicked,             // used from the ribbon
            UserImportClicked,          // used from the ribbon
            UserEditClicked,            // used from the ribbon
            UserDeleteClicked,          // used from the ribbon
            UserSaveClicked,            // used from the ribbon
            UserFileImportClicked,      // used from the ribbon
            UserFileExportClicked,      // used from the ribbon
            UserFilterUri,              // used from the ribbon
            ServiceStartClicked,        // used from the ribbon
            ServiceStopClicked,         // used from the ribbon
            ServiceRestartClicked,      // used from the ribbon
            ServiceInstallClicked,      // used from the ribbon
            ServiceUninstallClicked,    // used from the ribbon
            ServiceLogsClicked,         // used from the ribbon
            ConfigLogsClicked,          // used from the ribbon
            LyncPrepareCheckInstallClicked,         // used from the ribbon
            LyncPrepareCheckProvisioningClicked,    // used from the ribbon
            LyncPrepareCheckRemovalClicked,         // used from the ribbon
            SdpUsageAddClicked,                     // used from the SdpUsageView
            SdpUsageEditClicked,                    // used from the SdpUsageView
            SdpUsageRemoveClicked                   // used from the SdpUsageView
        }   // End of MessageType enum
    }   // End of AppMessages class
}
