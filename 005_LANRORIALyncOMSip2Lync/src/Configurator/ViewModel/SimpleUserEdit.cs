/*
 * Edits one User that is kept apart from the main user tree, and writes it back to the user
 * settings file. OK reads the stored UserList from omsip2lync.usersettings.xml, or starts an empty
 * list if the file is missing. It replaces the entry with the same Id or appends the user. It then
 * backs up the settings files, rewrites the XML and broadcasts a UserRefresh message. The three
 * Show commands only set SelectedTabIndex, and Cancel does nothing. EditableUser has to be set
 * before OK runs.
 */
using System;
using System.Linq;
using LANRORIA.Lync.OMSip2Lync.Configurator.Model;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.IO;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    public class SimpleUserEdit : ViewModelBase
    {
        #region consts
        public const string EditableUserPropertyName = "EditableUser";
        #endregion

        #region privatevars
        // Im not using the viewmodel user, because that one is part of the whole tree - i need an detached user to feel safe
        private User _editableUser = null;
        #endregion

        #region constructor
        /// <summary>
        ///     Initializes a new instance of the SimpleUserEdit class.
        /// </summary>
        public SimpleUserEdit()
        {
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
            }
        }

        public override void Cleanup()
        {
            // Clean own resources if needed
            base.Cleanup();
        }

        #endregion

        #region properties
        /// <summary>
        /// Has to be assigned before OkCommand runs. OK reads its Id and stores this same object in
        /// the list.
        /// </summary>
        public User EditableUser
        {
            get
            {
                return _editableUser;
            }
            set
            {
                if (_editableUser == value)
                {
                    return;
                }

                var previousEditableEmployee = _editableUser;
                _editableUser = value;
                RaisePropertyChanged(EditableUserPropertyName);
            }
        }
        #endregion


        #region commands
        /// <summary>
        /// Created on first access. OK does not use the string parameter.
        /// </summary>
        private RelayCommand<string> okCommand;

        /// <summary>
        /// Gets the OkCommand.
        /// </summary>
        public RelayCommand<string> OkCommand
        {
            get
            {
                if (okCommand == null)
                {
                    okCommand = new RelayCommand<string>(OK);
                }
                return okCommand;
            }
        }


        private RelayCommand<string> cancelCommand;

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


        private RelayCommand<string> showGatewaySettingsCommand;

        /// <summary>
        /// Gets the ShowGatewaySettingsCommand.
        /// </summary>
        public RelayCommand<string> ShowGatewaySettingsCommand
        {
            get
            {
                if (showGatewaySettingsCommand == null)
                {
                    showGatewaySettingsCommand = new RelayCommand<string>(ShowGatewaySettings);
                }
                return showGatewaySettingsCommand;
            }
        }


        private RelayCommand<string> showUserSettingsCommand;

        /// <summary>
        /// Gets the ShowUserSettingsCommand.
        /// </summary>
        public RelayCommand<string> ShowUserSettingsCommand
        {
            get
            {
                if (showUserSettingsCommand == null)
                {
                    showUserSettingsCommand = new RelayCommand<string>(ShowUserSettings);
                }
                return showUserSettingsCommand;
            }
        }

        private RelayCommand<string> showBehaviorSettingsCommand;

        /// <summary>
        /// Gets the ShowBehaviorSettingsCommand.
        /// </summary>
        public RelayCommand<string> ShowBehaviorSettingsCommand
        {
            get
            {
                if (showBehaviorSettingsCommand == null)
                {
                    showBehaviorSettingsCommand = new RelayCommand<string>(ShowBehaviorSettings);
                }
                return showBehaviorSettingsCommand;
            }
        }
        #endregion

        #region selectedindex

        public const string SelectedTabIndexPropertyName = "SelectedTabIndex";
        private int _selectedTabIndex;

        #endregion


        #region logic
        /// <summary>
        /// Every exception, including a null EditableUser or an unreadable file, is caught and
        /// ignored. In that case the file may be left as it was, and no UserRefresh is sent.
        /// </summary>
        internal void OK(string s)
        {
            try
            {
                // Get the user from the memory-file
                UserList theList = null;  

                //load file
                if (System.IO.File.Exists(Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml")))
                {
                    // http://www.codeproject.com/Articles/3385/Missing-FileStream-Access-Sharing
                    using (SafeFileStream safeStream = new SafeFileStream(Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // TryOpen is given 20 seconds. If it returns false, theList stays null,
                        // the lookup below throws, and the outer catch ends OK without writing
                        // anything.
                        if (safeStream.TryOpen(new TimeSpan(0, 0, 20)))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(UserList));
                            theList = (UserList)serializer.Deserialize(safeStream.UnderlyingStream);
                            safeStream.Close();
                        }
                    }
                }
                else
                {
                    // When the file is missing, the list starts empty, so the edited user becomes
                    // its only entry.
                    Helpers.Helper.WriteOutput(Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml") + " NOT FOUND");
                    theList = new UserList();
                }

                // Find the user that was edities 
                User userFromList = theList.FindUserById(EditableUser.Id);
                // there the user exists it will be overwritten -
                // if the user is new in the list
                // add and and them to the server - 
                if (userFromList != null)
                {
                    // Replacing at the same index keeps the user's position in the file. A new Id
                    // is appended at the end.
                    int index = theList.IndexOf(userFromList);
                    theList[index] = EditableUser;
                }
                else
                {
                    theList.Add(EditableUser);
                }
                
                // save list
                Helpers.Helper.BackupSettingsFiles();
                // FileMode.Create truncates an existing file, which is why BackupSettingsFiles is
                // called just before this. The whole list is written again, not only the changed
                // user.
                using (SafeFileStream safeStream = new SafeFileStream(Path.Combine(LANRORIA.Lync.OMSip2Lync.Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // If the stream cannot be opened within 20 seconds, nothing is written, but
                    // UserRefresh below is still sent.
                    if (safeStream.TryOpen(new TimeSpan(0, 0, 20)))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(UserList));
                        serializer.Serialize(safeStream.UnderlyingStream, theList);
                        safeStream.Close();
                    }
                }
                // Reached only when no exception occurred. It tells listeners to reload the user
                // data.
                GenericAppMessage.Send(null, MessageType.UserRefresh);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Leaves EditableUser and the file untouched.
        /// </summary>
        private void Cancel(string s)
        {
        }
        private void ShowGatewaySettings(string s)
        {
            // SelectedTabIndex holds a tab position: 2 here, 0 for the user settings and 1 for the
            // behavior settings.
            this.SelectedTabIndex = 2;
        }
        private void ShowUserSettings(string s)
        {
            this.SelectedTabIndex = 0;
        }
        private void ShowBehaviorSettings(string s)
        {
            this.SelectedTabIndex = 1;
        }

        /// <summary>
        /// Set by the three Show commands. The view can bind to it to switch tabs.
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }
            set
            {
                if (_selectedTabIndex == value)
                {
                    return;
                }

                _selectedTabIndex = value;
                RaisePropertyChanged(SelectedTabIndexPropertyName);
            }
        }
        #endregion

    }
}
