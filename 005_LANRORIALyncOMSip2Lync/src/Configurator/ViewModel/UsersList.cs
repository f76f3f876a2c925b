/*
 * View model for the user list. FillList makes sure the license values are loaded, then
 * deserializes the user settings XML into UserList. FilterList and GetFilteredDisplayList wrap
 * each user in a ComputedUser for display, mark users beyond the license as deactivated and
 * request the license popup. The new, import and edit methods run dialogs over a User object, and
 * their wizard paths send a UserRefresh message. Delete, enable and disable change UserList in
 * memory; SaveUsers then writes it back after a settings backup. PopupWindowOpen uses two
 * dispatcher timers to show the popup after half a second and hide it after five.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    public class UsersList : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// Fallbacks for FilterList: an empty sFilter is replaced by CurrentFilter, and a null name
        /// filter by CurrentUriFilter.
        /// </summary>
        public string CurrentFilter { get; set; }
        public string CurrentUriFilter { get; set; }

        public const string EntryCountPropertyName = "EntryCount";

        private int m_entryCount;
        /// <summary>
        /// Number of users counted: FillList sets it to the loaded count and FilterList to the
        /// displayed count. PropertyChanged is raised only when the value differs.
        /// </summary>
        public int EntryCount
        {
            get { return m_entryCount; }
            set
            {
                if (m_entryCount == value)
                {
                    return;
                }
                var oldValue = m_entryCount;
                m_entryCount = value;

                RaisePropertyChanged(EntryCountPropertyName);
            }
        }

        public const string QueryTimePropertyName = "QueryTime";

        private string m_queryTime;
        /// <summary>
        /// Elapsed time of the last FillList, as TimeSpan text such as 00:00:00.0312500.
        /// </summary>
        public string QueryTime
        {
            get { return m_queryTime; }
            set
            {
                if (m_queryTime == value)
                {
                    return;
                }
                var oldValue = m_queryTime;
                m_queryTime = value;

                RaisePropertyChanged(QueryTimePropertyName);
            }
        }

        #region PopupWindowOpen

        private bool m_bPopupWindowOpen = false;

        /// <summary>
        /// Setting true does not change the field at once. It starts one timer that opens the popup
        /// 500 ms later and another that closes it 5 s after the set. Setting false takes effect
        /// immediately.
        /// </summary>
        public bool PopupWindowOpen
        {
            get
            {
                return m_bPopupWindowOpen;
            }
            set
            {
                if (m_bPopupWindowOpen == value)
                {
                    return;
                }

                if (!IsInDesignMode)
                {
                    bool oldValue = m_bPopupWindowOpen;
                    // The field stays false until the first tick. Each further true set within
                    // that half second therefore starts another pair of timers, for example when
                    // several license-blocked users appear in one GetFilteredDisplayList run.
                    if (value)
                    {
                        // start popup after delay
                        DispatcherTimer t = new DispatcherTimer();
                        t.Interval = new TimeSpan(0, 0, 0, 0, 500);
                        t.Tick += tickstart;
                        t.Start();
                        // start auto close
                        DispatcherTimer t1 = new DispatcherTimer();
                        t1.Interval = new TimeSpan(0, 0, 0, 5, 0);
                        t1.Tick += tickstop;
                        t1.Start();
                    }
                    else
                    {
                        m_bPopupWindowOpen = value;

                        RaisePropertyChanged("PopupWindowOpen");
                    }
                }
            }
        }

        /// <summary>
        /// Each timer stops itself on its first tick, so it fires only once. The field is set
        /// before the property assignment, so that assignment finds the stored value equal and
        /// returns without starting new timers.
        /// </summary>
        private void tickstart(object sender, EventArgs e)
        {
            DispatcherTimer t = (DispatcherTimer)sender;
            t.Stop();

            m_bPopupWindowOpen = true;

            RaisePropertyChanged("PopupWindowOpen");
            PopupWindowOpen = true;
        }

        /// <summary>
        /// Closes the popup 5 seconds after the true set by writing the field directly. This
        /// bypasses the setter's equality check, and PropertyChanged is raised even if the popup is
        /// already closed.
        /// </summary>
        private void tickstop(object sender, EventArgs e)
        {
            DispatcherTimer t = (DispatcherTimer)sender;
            t.Stop();

            m_bPopupWindowOpen = false;

            RaisePropertyChanged("PopupWindowOpen");
        }
        #endregion

        /// <summary>
        /// Full list as read from the settings file. It stays null until FillList deserializes it,
        /// and the edit methods change it in place.
        /// </summary>
        private UserList m_lstUsers;
        public UserList UserList { get { return m_lstUsers; } }

        public const string UserListDisplayPropertyName = "UserListDisplay";
        /// <summary>
        /// What the view shows. GetFilteredDisplayList assigns a new collection on each filter run
        /// and only then adds the items to it.
        /// </summary>
        private ObservableCollection<ComputedUser> m_lstUserDisplay;
        public ObservableCollection<ComputedUser> UserListDisplay
        {
            get { return m_lstUserDisplay; }
            set
            {
                if (m_lstUserDisplay == value)
                {
                    return;
                }
                var oldValue = m_lstUserDisplay;
                m_lstUserDisplay = value;

                RaisePropertyChanged(UserListDisplayPropertyName);
            }
        }

        private Settings m_settings;

        public const string SelectedUserPropertyName = "SelectedUser";
        private User m_selectedUser;
        /// <summary>
        /// Read by GetSelectedUserId; null when nothing is selected.
        /// </summary>
        public User SelectedUser
        {
            get { return m_selectedUser; }
            set
            {
                if (m_selectedUser == value)
                {
                    return;
                }
                var oldValue = m_selectedUser;
                m_selectedUser = value;

                RaisePropertyChanged(SelectedUserPropertyName);
            }
        }
        #endregion

        public UsersList()
        {
            if (IsInDesignMode)
                PopupWindowOpen = true;
        }

        private void settings_UserSettingsChanged(object sender)
        {

        }

        public override void Cleanup()
        {
            base.Cleanup();
        }

        #region Public methodes
        public void FillList()
        {
            DateTime dtStart = DateTime.Now;
            try
            {
                // nur bei fehlenden daten
                if ((Helper.LicenseMaxUsers == null) || (Helper.LicenseDateLimit == null) || (Helper.LicenseEnabled == null) || (Helper.LicenseFree == null))
                {
                    Settings os = new Settings();
                    os.Load();

                    Helper.GetLicense(os.GatewayFqdn);
                }

                // Restarted here so that QueryTime covers only reading the user file, not the
                // license lookup.
                dtStart = DateTime.Now;
                try
                {
                    var settingsFile = (System.IO.Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"));
                    // If the file is missing, only a message is logged, and UserList and
                    // EntryCount keep their previous values.
                    if (System.IO.File.Exists(settingsFile))
                    {
                        {
                            #region read until not locked
                            using (SafeFileStream FileStream =
                                new SafeFileStream(System.IO.Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                // Waits up to 20 seconds to open the file while it may be held
                                // elsewhere. If that fails, the previous UserList is kept.
                                if (FileStream.TryOpen(new TimeSpan(0, 0, 20)))
                                {
                                    System.Xml.Serialization.XmlSerializer xmlSerializer =
                                        new System.Xml.Serialization.XmlSerializer(typeof(UserList));
                                    // Replaces the whole list with the deserialized one, so
                                    // in-memory changes not yet saved are discarded.
                                    m_lstUsers = (UserList)
                                    xmlSerializer.Deserialize(FileStream.UnderlyingStream);
                                    FileStream.Close();
                                }
                            }
                            #endregion
                        }
                        EntryCount = UserList.Count;
                    }
                    else
                    {
                        Helper.WriteOutput(System.IO.Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml") + " NOT FOUND");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed; QueryTime is still set below.
                    Helper.WriteOutput(ex);
                }
            }
            catch (Exception ex)
            {
                Helper.WriteOutput(ex);
            }
            // Set even after an error, so the view always shows how long the attempt took.
            QueryTime = (DateTime.Now - dtStart).ToString();
        }

        /// <summary>
        /// Reloads from the file only when UserList is null or empty. A populated list is filtered
        /// from memory, so picking up changes to the file takes a direct FillList call.
        /// </summary>
        public void FilterList(string sFilter, string sNameFilter)
        {
            try
            {
                if (UserList == null)
                {
                    FillList();
                }
                else if (UserList.Count == 0)
                {
                    FillList();
                }
                if (string.IsNullOrEmpty(sFilter))
                {
                    sFilter = CurrentFilter;
                }
                // Only null falls back to CurrentUriFilter. An empty string is kept and, being
                // blank, shows all users.
                if (sNameFilter == null)
                {
                    sNameFilter = CurrentUriFilter;
                }
                try
                {
                    if (UserList != null)
                    {
                        // Errors raised here, such as an invalid regex pattern, are logged by the
                        // inner catch, and EntryCount keeps its old value.
                        GetFilteredDisplayList(sNameFilter);

                        EntryCount = UserListDisplay.Count;
                    }

                    CurrentFilter = sFilter;
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput(ex);
                }
            }

            catch (Exception ex)
            {
                Helper.WriteOutput(ex);
            }

        }

        /// <summary>
        /// Rebuilds UserListDisplay. A blank filter keeps every user; otherwise the filter is a
        /// regular expression matched anywhere in each user's Uri. Enabled users are counted in
        /// list order and checked against the license. A failing check marks the user
        /// DeactivatedByLicense and requests the popup, but the user is still listed.
        /// </summary>
        private void GetFilteredDisplayList(string sUriFilter)
        {
            if (UserList != null)
            {
                int iEnabledCount = 0;
                if (string.IsNullOrWhiteSpace(sUriFilter))
                {
                    UserListDisplay = new ObservableCollection<ComputedUser>();

                    foreach (User user in UserList)
                    {
                        ComputedUser cUser = new ComputedUser(user);
                        if (cUser.bEnabled)
                        {
                            iEnabledCount++;
                            // licence check
                            
                            // Is liceense not free
                            if (Helper.LicenseFree != true)
                            {
                                if (Helper.LicenseEnabled != true)
                                {
                                    cUser.DeactivatedByLicense = true;
                                    PopupWindowOpen = true;
                                }
                                else
                                {
                                    // count
                                    if (((Helper.LicenseMaxUsers > 0) && (Helper.LicenseMaxUsers < iEnabledCount)) || (Helper.LicenseMaxUsers == null))
                                    {
                                        cUser.DeactivatedByLicense = true;
                                        PopupWindowOpen = true;
                                    }
                                    else
                                    {
                                        // date
                                        if ((Helper.LicenseDateLimit != null) && (Helper.LicenseDateLimit < DateTime.Today))
                                        {
                                            cUser.DeactivatedByLicense = true;
                                            PopupWindowOpen = true;
                                        }
                                    }
                                }
                            }

                        }
                        UserListDisplay.Add(cUser);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(sUriFilter))
                {
                    // The filter is a regex pattern, not plain text, so characters such as '.' or
                    // '+' keep their regex meaning. An invalid pattern throws here, before the
                    // displayed list is replaced.
                    Regex r = new Regex(sUriFilter);
                    UserListDisplay = new ObservableCollection<ComputedUser>();

                    foreach (User user in UserList)
                    {
                        if (r.IsMatch(user.Uri))
                        {
                            ComputedUser cUser = new ComputedUser(user);
                            if (cUser.bEnabled)
                            {
                                // Only matching users are counted, so the limit applies to the
                                // position within the filtered list. Example: with a maximum of 3,
                                // a user who is fifth overall stays unflagged when only two
                                // enabled users before it match.
                                iEnabledCount++;
                                // licence check
                                // Is liceense not free
                                if (Helper.LicenseFree != true)
                                {
                                    if (Helper.LicenseEnabled != true)
                                    {
                                        cUser.DeactivatedByLicense = true;
                                        PopupWindowOpen = true;
                                    }
                                    else
                                    {
                                        // count
                                        if (((Helper.LicenseMaxUsers > 0) && (Helper.LicenseMaxUsers < iEnabledCount)) || (Helper.LicenseMaxUsers == null))
                                        {
                                            cUser.DeactivatedByLicense = true;
                                            PopupWindowOpen = true;
                                        }
                                        else
                                        {
                                            // date
                                            if ((Helper.LicenseDateLimit != null) && (Helper.LicenseDateLimit < DateTime.Today))
                                            {
                                                cUser.DeactivatedByLicense = true;
                                                PopupWindowOpen = true;
                                            }
                                        }
                                    }
                                }
                            }

                            UserListDisplay.Add(cUser);
                        }
                    }
                }

            }
        }

        public string GetSelectedUserId()
        {
            if (SelectedUser == null)
                return null;
            return SelectedUser.Id;
        }

        /// <summary>
        /// Creates a User with default values and a fresh GUID as its Id. The User lives only for
        /// this call and is disposed once the wizard or simple editor has closed.
        /// </summary>
        public void NewUser(bool bSimple)
        {
            using (User user = new User())
            {
                user.FillWithDefaultValues();
                user.Id = Guid.NewGuid().ToString();
                if (!bSimple)
                {
                    System.Collections.Generic.List<IProcedureComponent> m_Steps;
                    m_Steps = new System.Collections.Generic.List<IProcedureComponent>();
                    // The pages run in this order: AddEditUser03, 04, then 02. All of them, plus
                    // the confirmation and progress pages, receive the same User object.
                    m_Steps.Add(new AddEditUser03(user));
                    m_Steps.Add(new AddEditUser04(user));
                    m_Steps.Add(new AddEditUser02(user));


                    DefaultIntroduction introduction = new DefaultIntroduction();
                    introduction.Headline = "Welcome";
                    introduction.Message = "This wizard will guide you through the process of adding new userdata";
                    introduction.KeyText = "Welcome";

                    AddEditUserConfirm confirmation = new AddEditUserConfirm(user);
                    confirmation.Headline = "Start add";
                    confirmation.Message = "All steps have been prepared. By selecting the 'Process' button the process is started. This may take a while depending on the complexity of the data.";
                    confirmation.KeyText = "Start";

                    AddEditUserProgress progress = new AddEditUserProgress(user);
                    progress.Headline = "Progress";
                    progress.Message = "All steps have been prepared. The process has been started. This may take a while depending on the complexity of the data.";
                    progress.KeyText = "Progress";

                    DefaultResults results = new DefaultResults();
                    results.Headline = "Finished";
                    results.Message = "The process has been finished. By selecting the button 'Finish' the Wizard is closed.";
                    results.KeyText = "Results";

                    // ShowDialog blocks until the wizard closes, and the dialog is disposed right
                    // after.
                    using (ProcedureDialog pd = new ProcedureDialog("Add User", introduction, m_Steps, confirmation, progress, results))
                    {
                        pd.Headline = "Add User";
                        pd.Message = "Wizard to add a user";
                        pd.ShowDialog();
                    }
                    // Sent after the wizard closes, whatever its outcome, so that listeners reload
                    // the list.
                    GenericAppMessage.Send(null, MessageType.UserRefresh);

                }
                else
                {
                    View.SimpleUserEdit su = new View.SimpleUserEdit(user);
                    su.ShowDialog();
                }
            }
        }

        public void ImportUser()
        {
            using (User user = new User())
            {
                // This one collection is handed to the first import page, the confirmation and the
                // progress page, so all three work on the same list.
                ObservableCollection<Model.ImportUser> lstres = new ObservableCollection<Model.ImportUser>();
                user.FillWithDefaultValues();
                user.Id = Guid.NewGuid().ToString();

                System.Collections.Generic.List<IProcedureComponent> m_Steps;
                m_Steps = new System.Collections.Generic.List<IProcedureComponent>();
                // Import runs ImportUser03 and 03a before the same 04 and 02 pages that the add
                // wizard uses.
                m_Steps.Add(new ImportUser03(user, lstres));
                m_Steps.Add(new ImportUser03a(user));
                m_Steps.Add(new AddEditUser04(user));
                m_Steps.Add(new AddEditUser02(user));


                DefaultIntroduction introduction = new DefaultIntroduction();
                introduction.Headline = "Welcome";
                introduction.Message = "This wizard will guide you through the process of importing userdata from Lync Server";
                introduction.KeyText = "Welcome";

                ImportUserConfirm confirmation = new ImportUserConfirm(user, lstres);
                confirmation.Headline = "Start add";
                confirmation.Message = "All steps have been prepared. By selecting the 'Process' button the process is started. This may take a while depending on the complexity of the data.";
                confirmation.KeyText = "Start";

                ImportUserProgress progress = new ImportUserProgress(user, lstres);
                progress.Headline = "Progress";
                progress.Message = "All steps have been prepared. The process has been started. This may take a while depending on the complexity of the data.";
                progress.KeyText = "Progress";

                DefaultResults results = new DefaultResults();
                results.Headline = "Finished";
                results.Message = "The process has been finished. By selecting the button 'Finish' the Wizard is closed.";
                results.KeyText = "Results";

                using (ProcedureDialog pd = new ProcedureDialog("Import Users", introduction, m_Steps, confirmation, progress, results))
                {
                    pd.Headline = "Import Users";
                    pd.Message = "Wizard to import Users from Lync Server";
                    pd.ShowDialog();
                }
                GenericAppMessage.Send(null, MessageType.UserRefresh);
            }
        }

        public void EditUser(string sId, bool bSimple)
        {
            // The User found here is the instance held in UserList, so the pages change the
            // in-memory list directly.
            User user = UserList.FindUserById(sId);
            if (!bSimple)
            {
                System.Collections.Generic.List<IProcedureComponent> m_Steps;
                m_Steps = new System.Collections.Generic.List<IProcedureComponent>();
                // Editing visits AddEditUser02 first, unlike adding, which ends with it.
                m_Steps.Add(new AddEditUser02(user));
                m_Steps.Add(new AddEditUser03(user));
                m_Steps.Add(new AddEditUser04(user));


                DefaultIntroduction introduction = new DefaultIntroduction();
                introduction.Headline = "Welcome";
                introduction.Message = "This wizard will guide you through the process of adding new userdata";
                introduction.KeyText = "Welcome";

                AddEditUserConfirm confirmation = new AddEditUserConfirm(user);
                confirmation.Headline = "Start edit";
                confirmation.Message = "All steps have been prepared. By selecting the 'Process' button the process is started. This may take a while depending on the complexity of the data.";
                confirmation.KeyText = "Start";

                AddEditUserProgress progress = new AddEditUserProgress(user);
                progress.Headline = "Progress";
                progress.Message = "All steps have been prepared. The process has been started. This may take a while depending on the complexity of the data.";
                progress.KeyText = "Progress";

                DefaultResults results = new DefaultResults();
                results.Headline = "Finished";
                results.Message = "The process has been finished. By selecting the button 'Finish' the Wizard is closed.";
                results.KeyText = "Results";

                using (ProcedureDialog pd = new ProcedureDialog("Edit User", introduction, m_Steps, confirmation, progress, results))
                {
                    pd.Headline = "Edit User";
                    pd.Message = "Wizard to edit a user setting";
                    pd.ShowDialog();
                }
                GenericAppMessage.Send(null, MessageType.UserRefresh);
            }
            else
            {
                View.SimpleUserEdit su = new View.SimpleUserEdit(user);
                su.ShowDialog();
                // The editor's pages wrote into this page's own User, also on Cancel: read again.
                GenericAppMessage.Send(null, MessageType.UserRefresh);
            }
        }

        public void DeleteUser(string sId)
        {
            // The change reaches the file only through SaveUsers, which also sends the refresh
            // message.
            User user = UserList.FindUserById(sId);
            UserList.Remove(user);
            SaveUsers();
        }

        /// <summary>
        /// Backs up the settings files first, then serializes the whole UserList to the settings
        /// file. FileMode.Create replaces its previous content. If the file cannot be opened within
        /// 20 seconds nothing is written, yet UserRefresh is still sent.
        /// </summary>
        public void SaveUsers()
        {
            Helper.BackupSettingsFiles();
            {
                #region write until is unlocked
                using (SafeFileStream FileStream = new SafeFileStream(System.IO.Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                {
                    if (FileStream.TryOpen(new TimeSpan(0, 0, 20)))
                    {
                        System.Xml.Serialization.XmlSerializer xmlSerializer =
                            new System.Xml.Serialization.XmlSerializer(typeof(UserList));
                        xmlSerializer.Serialize(FileStream.UnderlyingStream, UserList);
                        FileStream.Close();
                    }
                }
                #endregion
            }
            GenericAppMessage.Send(null, SharedResources.AppMessages.MessageType.UserRefresh);

        }

        /// <summary>
        /// If the id is not found, nothing is changed or written. DisableUser below follows the
        /// same rule.
        /// </summary>
        public void EnableUser(string sId)
        {
            User user = UserList.FindUserById(sId);
            if (user != null)
            {
                // The whole list is saved after each single change, and each save first makes a
                // backup.
                user.SetEnabled(true);
                SaveUsers();
            }
        }

        public void DisableUser(string sId)
        {
            User user = UserList.FindUserById(sId);
            if (user != null)
            {
                user.SetEnabled(false);
                SaveUsers();
            }
        }
        #endregion

    }
}
