/*
 * Code-behind for the user list view: it turns keyboard, mouse, checkbox and ribbon messages into
 * calls on the ViewModel.UsersList held in DataContext. It also copies the two user settings XML
 * files between a chosen folder and Helpers.Settings.Default.AppDataPath. Message handlers are
 * registered with msgHandler when the control loads and removed when it unloads, so ribbon
 * messages reach it between those two events. Selection is read two ways: single-user actions ask
 * the view model for GetSelectedUserId, while Space toggling and multi-delete walk
 * lvwUsers.SelectedItems directly. After a file import or export, a UserRefresh message makes
 * RefreshUsers reload and refilter the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using msgHandler = LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.Windows.Forms;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    public partial class UsersList: UserControl
    {
        private delegate void delFillList();
        private delegate void delFilterList(string sFilter, string sFilterUri);

        /// <summary>
        /// Folder picker shared by FileImport and FileExport. It is created on first use and then
        /// kept, so a later dialog opens at the SelectedPath the previous one left. Its Description
        /// is set again before every show because the two callers need different wording.
        /// </summary>
        private FolderBrowserDialog fb;

        public UsersList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies a text filter to the view model's list on the UI thread through
        /// Dispatcher.Invoke, which blocks the caller until it finishes. The URI filter argument is
        /// passed as null, and nothing happens while DataContext is unset.
        /// </summary>
        public void Filter(string sFilter)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.DataContext != null)
                {
                    ((ViewModel.UsersList)this.DataContext).FilterList(sFilter, null);
                }
            }));
        }

        /// <summary>
        /// On load the list is first filtered with an empty text and no URI. Then every ribbon and
        /// generic message this view handles is registered with this control as the recipient.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.DataContext != null)
                {
                    ((ViewModel.UsersList)this.DataContext).FilterList("", null);
                }
            }));

            // Each message type is routed to one handler below, and every registration here has a
            // matching Unregister in UserControl_Unloaded, so a new message must be added in both
            // places.
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserDeleteClicked, DeleteUser);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserNewClicked, NewUser);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserImportClicked, ImportUser);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserEditClicked, EditUser);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserSaveClicked, SaveUsers);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserFileImportClicked, FileImport);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserFileExportClicked, FileExport);
            msgHandler.RibbonButtonClicked.Register(this, msgHandler.MessageType.UserFilterUri, FilterUri);
            msgHandler.GenericAppMessage.Register(this, msgHandler.MessageType.UserRefresh, RefreshUsers);
            msgHandler.GenericAppMessage.Register(this, msgHandler.MessageType.LicenseRefresh, LicenseRefresh);
        }

        /// <summary>
        /// Removes the same ten handlers registered in UserControl_Loaded, keyed by this control
        /// and the handler method.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            msgHandler.RibbonButtonClicked.Unregister(this, DeleteUser);
            msgHandler.RibbonButtonClicked.Unregister(this, NewUser);
            msgHandler.RibbonButtonClicked.Unregister(this, ImportUser);
            msgHandler.RibbonButtonClicked.Unregister(this, EditUser);
            msgHandler.RibbonButtonClicked.Unregister(this, SaveUsers);
            msgHandler.RibbonButtonClicked.Unregister(this, FileImport);
            msgHandler.RibbonButtonClicked.Unregister(this, FileExport);
            msgHandler.RibbonButtonClicked.Unregister(this, FilterUri);
            msgHandler.GenericAppMessage.Unregister(this, RefreshUsers);
            msgHandler.GenericAppMessage.Unregister(this, LicenseRefresh);
        }

        /// <summary>
        /// Keyboard shortcuts for the list. All of them are gated on the view model reporting a
        /// non-blank selected user id, so without one no key does anything, Space included.
        /// </summary>
        private void lvwUsers_KeyUp(object sender, KeyEventArgs e)
        {
            if (this.DataContext != null)
            {
                string sUserId = ((ViewModel.UsersList)this.DataContext).GetSelectedUserId();
                if (!string.IsNullOrWhiteSpace(sUserId))
                {
                    switch (e.Key)
                    {
                        // Delete removes only the user returned by GetSelectedUserId, with no
                        // confirmation dialog, unlike the ribbon path in DeleteUser.
                        case Key.Delete:
                            ((ViewModel.UsersList)this.DataContext).DeleteUser(sUserId);
                            break;

                        // Enter and F2 fall through to the same edit call with true, the value
                        // EditUser passes for a "Simple" request.
                        case Key.Enter:
                        case Key.F2:
                            ((ViewModel.UsersList)this.DataContext).EditUser(sUserId, true);
                            break;

                        // Space flips each selected user on its own, so a mixed selection swaps
                        // states: with A enabled and B disabled, A ends disabled and B enabled.
                        // SaveUsers runs once, after the whole selection.
                        case Key.Space:
                            if (lvwUsers.SelectedItems.Count > 0)
                            {
                                foreach (object oItem in lvwUsers.SelectedItems)
                                {
                                    // The item is looked up by Id in UserList so the change lands
                                    // on the list's own entry; ids that are not found are skipped.
                                    User u = ((ViewModel.UsersList)this.DataContext).UserList.FindUserById((oItem as User).Id);
                                    if (u != null)
                                    {
                                        //Enable/ Disable toggle
                                        if (u.GetEnabled() == true)
                                        {
                                            u.SetEnabled(false);
                                        }
                                        else
                                        {
                                            u.SetEnabled(true);
                                        }
                                    }
                                }
                                ((ViewModel.UsersList)this.DataContext).SaveUsers();
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Double-clicking opens the selected user for editing in the same mode as Enter and F2,
        /// and does nothing when the selected id is blank.
        /// </summary>
        private void lvwUsers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                string sUserId = ((ViewModel.UsersList)this.DataContext).GetSelectedUserId();
                if (!string.IsNullOrWhiteSpace(sUserId))
                {
                    ((ViewModel.UsersList)this.DataContext).EditUser(sUserId, true);
                }
            }
        }

        /// <summary>
        /// Ribbon edit handler. The message parameter picks the mode: true only for the exact
        /// string "Simple", while any other value, including null, edits with false.
        /// </summary>
        private void EditUser(string sPar)
        {
            if (this.DataContext != null)
            {
                string sUserId = ((ViewModel.UsersList)this.DataContext).GetSelectedUserId();
                if (!string.IsNullOrWhiteSpace(sUserId))
                {
                    ((ViewModel.UsersList)this.DataContext).EditUser(sUserId, sPar == "Simple");
                }
            }
        }

        /// <summary>
        /// Ribbon delete handler that asks Yes/No, with Yes as the default button. More than one
        /// selected row takes the multiple path; zero or one falls through to GetSelectedUserId,
        /// and when that id is blank no dialog is shown.
        /// </summary>
        private void DeleteUser(string sPar)
        {
            System.Collections.Generic.IList<object> selectedUsers = (System.Collections.Generic.IList<object>)this.lvwUsers.SelectedItems;

            if (selectedUsers.Count > 1)
            {
                //Multiple deletion
                string[] sUId = new string[selectedUsers.Count];

                // Ids are copied out of the selection before the question is asked, and the
                // deletion loop then works only on this array, not on SelectedItems.
                for (int i = 0; i < sUId.Length; i++)
                {
                    User u = (User)selectedUsers[i];
                    sUId[i] = u.Id;
                }
                MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show("Do you really want to delete all selected users?", "Delete Users", MessageBoxButton.YesNo,
                                                                         MessageBoxImage.None, MessageBoxResult.Yes, (Style)this.FindResource("QuestionMessageBox"));
                if (res == MessageBoxResult.Yes)
                {
                    for (int i = 0; i < sUId.Length; i++)
                    {
                        // Blank ids are skipped rather than passed to the view model.
                        if (!string.IsNullOrWhiteSpace(sUId[i]))
                        {
                            ((ViewModel.UsersList)this.DataContext).DeleteUser(sUId[i]);
                        }
                    }
                }
            }
            else
            {
                //Single user deletion
                string sUserId = ((ViewModel.UsersList)this.DataContext).GetSelectedUserId();
                if (!string.IsNullOrWhiteSpace(sUserId))
                {
                    MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show("Do you really want to delete the selected user?", "Delete Users", MessageBoxButton.YesNo,
                                                                             MessageBoxImage.None, MessageBoxResult.Yes, (Style)this.FindResource("QuestionMessageBox"));
                    if (res == MessageBoxResult.Yes)
                    {
                        ((ViewModel.UsersList)this.DataContext).DeleteUser(sUserId);
                    }
                }
            }
        }

        /// <summary>
        /// Same "Simple" rule as EditUser: only that exact parameter gives true.
        /// </summary>
        private void NewUser(string sPar)
        {
            ((ViewModel.UsersList)this.DataContext).NewUser(sPar == "Simple");
        }

        /// <summary>
        /// The message parameter is ignored, and the import is left entirely to the view model.
        /// </summary>
        private void ImportUser(string sPar)
        {
            ((ViewModel.UsersList)this.DataContext).ImportUser();
        }

        /// <summary>
        /// The message parameter is ignored, and the list is persisted through the view model.
        /// </summary>
        private void SaveUsers(string sPar)
        {
            ((ViewModel.UsersList)this.DataContext).SaveUsers();
        }

        /// <summary>
        /// Replaces the user settings in AppDataPath with the two XML files from a chosen folder,
        /// after an overwrite warning. Cancelling either the folder dialog or the warning ends the
        /// method without changes.
        /// </summary>
        private void FileImport(string sPar)
        {
            if (fb == null)
            {
                fb = new FolderBrowserDialog();
                fb.RootFolder = Environment.SpecialFolder.Personal;
            }

            fb.Description = "Choose folder where usersettings files ('omsip2lync.usersettings.xml' and 'omsip2lync.defaultusersettings.xml') are located";

            if (fb.ShowDialog() == DialogResult.OK)
            {
                MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show("Existing files will be overwritten. Do you want to continue?", "Warning", MessageBoxButton.YesNo,
                                                                         MessageBoxImage.None, MessageBoxResult.Yes, (Style)this.FindResource("QuestionMessageBox"));
                if (res == MessageBoxResult.Yes)
                {
                    string sourcePath = fb.SelectedPath;
                    try
                    {
                        // The current files are backed up before anything is overwritten. If the
                        // backup throws, the catch below reports it and neither copy runs.
                        Helpers.Helper.BackupSettingsFiles();
                        // Each file is handled on its own: a missing source shows a notice, but
                        // the other file is still copied, and an existing target is overwritten.
                        if (System.IO.File.Exists(System.IO.Path.Combine(sourcePath, "omsip2lync.usersettings.xml")))
                        {
                            System.IO.File.Copy(System.IO.Path.Combine(sourcePath, "omsip2lync.usersettings.xml"), System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), true);
                        }
                        else
                        {
                            Xceed.Wpf.Toolkit.MessageBox.Show("File '" + System.IO.Path.Combine(sourcePath, "omsip2lync.usersettings.xml") + "' not found.", "File not found",
                                                              MessageBoxButton.OK, MessageBoxImage.None, (Style)this.FindResource("ExclamationMessageBox"));
                        }
                        if (System.IO.File.Exists(System.IO.Path.Combine(sourcePath, "omsip2lync.defaultusersettings.xml")))
                        {
                            System.IO.File.Copy(System.IO.Path.Combine(sourcePath, "omsip2lync.defaultusersettings.xml"), System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), true);
                        }
                        else
                        {
                            Xceed.Wpf.Toolkit.MessageBox.Show("File '" + System.IO.Path.Combine(sourcePath, "omsip2lync.defaultusersettings.xml") + "' not found.", "File not found",
                                                              MessageBoxButton.OK, MessageBoxImage.None, (Style)this.FindResource("ExclamationMessageBox"));
                        }
                    }
                    catch (Exception x)
                    {
                        // An exception stops the remaining steps, but a file copied before it
                        // stays in place.
                        Xceed.Wpf.Toolkit.MessageBox.Show(x.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, (Style)this.FindResource("ExclamationMessageBox"));
                    }
                    // The page reads the copied users again, also after a failed second copy, so
                    // its next save keeps them.
                    msgHandler.GenericAppMessage.Send(null, msgHandler.MessageType.UserRefresh);
                }
            }
        }

        /// <summary>
        /// Copies the two settings files from AppDataPath into a chosen folder. Before replacing a
        /// file already there it asks once per file, and answering No skips only that file.
        /// </summary>
        private void FileExport(string sPar)
        {
            if (fb == null)
            {
                fb = new FolderBrowserDialog();
                fb.RootFolder = Environment.SpecialFolder.Personal;
            }

            fb.Description = "Choose folder where usersettings files ('omsip2lync.usersettings.xml' and 'omsip2lync.defaultusersettings.xml') will be copied to";

            if (fb.ShowDialog() == DialogResult.OK)
            {
                string destinationPath = fb.SelectedPath;
                try
                {
                    // A missing source file only shows a notice, and the second file is still
                    // tried.
                    if (System.IO.File.Exists(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml")))
                    {
                        if (System.IO.File.Exists(System.IO.Path.Combine(destinationPath, "omsip2lync.usersettings.xml")))
                        {
                            MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show("File 'omsip2lync.usersettings.xml' allready exists in folder '" + destinationPath + "'. Overwrite file?", "Overwrite",
                                                                                     MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, (Style)this.FindResource("QuestionMessageBox"));
                            if (res == MessageBoxResult.Yes)
                            {
                                System.IO.File.Copy(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), System.IO.Path.Combine(destinationPath, "omsip2lync.usersettings.xml"), true);
                            }
                        }
                        else
                        {
                            System.IO.File.Copy(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), System.IO.Path.Combine(destinationPath, "omsip2lync.usersettings.xml"));
                        }
                    }
                    else
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("File '" + System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml") + "' not found.", "File not found",
                                                          MessageBoxButton.OK, MessageBoxImage.None, (Style)this.FindResource("ExclamationMessageBox"));
                    }
                    if (System.IO.File.Exists(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml")))
                    {
                        if (System.IO.File.Exists(System.IO.Path.Combine(destinationPath, "omsip2lync.defaultusersettings.xml")))
                        {
                            MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show("File 'omsip2lync.defaultusersettings.xml' allready exists in folder '" + destinationPath + "'. Overwrite file?", "Overwrite",
                                                                                     MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, (Style)this.FindResource("QuestionMessageBox"));
                            if (res == MessageBoxResult.Yes)
                            {
                                System.IO.File.Copy(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), System.IO.Path.Combine(destinationPath, "omsip2lync.defaultusersettings.xml"), true);
                            }
                        }
                        else
                        {
                            System.IO.File.Copy(System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"), System.IO.Path.Combine(destinationPath, "omsip2lync.defaultusersettings.xml"));
                        }
                    }
                    else
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("File '" + System.IO.Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml") + "' not found.", "File not found",
                                                          MessageBoxButton.OK, MessageBoxImage.Exclamation, (Style)this.FindResource("ExclamationMessageBox"));
                    }
                    // The refresh is sent only when both steps finish without an exception; a
                    // failure jumps past it to the catch.
                    msgHandler.GenericAppMessage.Send(null, msgHandler.MessageType.UserRefresh);
                }
                catch (Exception x)
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(x.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, (Style)this.FindResource("ExclamationMessageBox"));
                }
            }
        }

        /// <summary>
        /// Handler for UserRefresh. On the UI thread it reloads the view model's list, then
        /// reapplies a null text filter through Filter, whose own Dispatcher.Invoke runs inline
        /// because it is already on that thread.
        /// </summary>
        private void RefreshUsers(object o)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.DataContext != null)
                {
                    ((ViewModel.UsersList)this.DataContext).FillList();
                    Filter(null);
                }
            }));
        }

        /// <summary>
        /// Loads a new Settings instance and passes the gateway FQDN it holds to
        /// Helpers.Helper.GetLicense; the message argument is ignored.
        /// </summary>
        private void LicenseRefresh(object o)
        {
            Helpers.Settings mySettings = new Helpers.Settings();
            mySettings.Load();
            Helpers.Helper.GetLicense(mySettings.GatewayFqdn);
        }

        /// <summary>
        /// Counterpart of Filter for the URI ribbon filter: the text filter is null and the URI
        /// filter is set, marshalled to the UI thread the same way.
        /// </summary>
        private void FilterUri(string sFilter)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.DataContext != null)
                {
                    ((ViewModel.UsersList)this.DataContext).FilterList(null, sFilter);
                }
            }));
        }

        /// <summary>
        /// Each row's checkbox carries its user id in Tag. Click is raised after the toggle, so
        /// IsChecked already holds the new state: true enables the user, while false or an
        /// indeterminate null disables it. A null Tag is ignored.
        /// </summary>
        private void chkEnabled_Clicked(object sender, RoutedEventArgs e)
        {
            //Update list as CheckBoxes have a special binding
            object o = ((CheckBox)sender).Tag;
            if (o != null)
            {
                if (((CheckBox)sender).IsChecked == true)
                {
                    ((ViewModel.UsersList)this.DataContext).EnableUser(o.ToString());
                }
                else
                {
                    ((ViewModel.UsersList)this.DataContext).DisableUser(o.ToString());
                }
            }
        }
    }
}
