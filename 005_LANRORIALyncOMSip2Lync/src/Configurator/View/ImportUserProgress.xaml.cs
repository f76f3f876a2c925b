/*
 * Runs the last step of a user import: a worker thread merges the imported entries into the saved
 * user list and writes the list back, while a progress bar on the UI thread follows along. The
 * host builds the control with a template User and the import list. UserControl_Loaded sizes the
 * bar, then startProcedure runs updateProgressLoop on a new thread. The loop shares the counter
 * field with updateProgress and hands its progress updates, error box and completion call to the
 * Dispatcher. Completion after saving and completion after an exception both end in
 * updateFinished, which invokes each registered ProcedureCompleteDelegate, and cancelProcedure
 * aborts the worker.
 */
using LANRORIA.Lync.OMSip2Lync.Configurator.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using System.Xml.Serialization;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    /// <summary>
    /// Interaction logic for UcImportUserProgress.xaml
    /// </summary>
    public partial class ImportUserProgress : UserControl, IProcedureProcessComponent, INotifyPropertyChanged
    {
        /// <summary>
        /// Gives the parameterless updateProgress and updateFinished a delegate type, so their
        /// method groups can be cast and passed to Dispatcher.Invoke.
        /// </summary>
        private delegate void RefreshDelegate();
        /// <summary>
        /// Property name that the ImportUserList setter passes to OnPropertyChanged.
        /// </summary>
        public const string ImportUserListPropertyName = "ImportUserList";

        /// <summary>
        /// Headline, Message and KeyText share one pattern: the setter stores the value and raises
        /// PropertyChanged only when the new string differs, so assigning the current value
        /// notifies no one.
        /// </summary>
        private string m_headline = "Progress";
        public string Headline
        {
            get { return m_headline; }
            set
            {
                if (m_headline != value)
                {
                    m_headline = value;
                    OnPropertyChanged("HeadLine");
                }
            }
        }
        private string m_message = "All steps have been prepared. The process has been started. " + 
            "This may take a while depending on the complexity of the data.";
        public string Message
        {
            get { return m_message; }
            set
            {
                if (m_message != value)
                {
                    m_message = value;
                    OnPropertyChanged("Message");
                }
            }
        }
        private string m_keyText = "Gateway";
        public string KeyText
        {
            get{ return m_keyText;}
            set
            {
                if (m_keyText != value)
                {
                    m_keyText = value;
                    OnPropertyChanged("KeyText");
                }
            }
        }

        /// <summary>
        /// Returns true and an empty error text unconditionally, so this component reports nothing
        /// to check before it runs.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        public string ValidationErrorText
        {
            get { return ""; }
        }

        /// <summary>
        /// Template for each created User. Every processed entry starts as new User(EditableUser).
        /// The &lt;prefix&gt; and &lt;postfix&gt; markers in the template's Uri, FromAddress and
        /// ForwardAddress decide how the imported values are shaped, and its ServerFqdn decides
        /// whether RegistrarPool is used.
        /// </summary>
        public User EditableUser { get; set; }

        private ObservableCollection<ImportUser> _lstImportUser;
        /// <summary>
        /// Enumerated by the worker thread. If the collection changes while updateProgressLoop is
        /// in its foreach, the enumerator throws, and the import ends in the catch.
        /// </summary>
        public ObservableCollection<ImportUser> ImportUserList
        {
            get { return _lstImportUser; }

            set
            {
                if (_lstImportUser == value)
                    return;

                _lstImportUser = value;
                this.OnPropertyChanged(ImportUserListPropertyName);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; with no subscriber attached nothing happens.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// The host registers callbacks by adding to this list. updateFinished invokes them in list
        /// order on whichever thread calls it.
        /// </summary>
        private List<ProcedureCompleteDelegate> procedureCompleteDelegates = new List<ProcedureCompleteDelegate>();
        public List<ProcedureCompleteDelegate> ProcedureCompleteDelegates
        {
            get { return procedureCompleteDelegates; }
        }
        
        /// <summary>
        /// This form leaves EditableUser and ImportUserList null. Both must be set before the
        /// control loads, because UserControl_Loaded reads ImportUserList.Count and the worker
        /// dereferences EditableUser.
        /// </summary>
        public ImportUserProgress()
        {
            InitializeComponent();
        }

        public ImportUserProgress(User usr, ObservableCollection<ImportUser> lst)
        {
            InitializeComponent();
            EditableUser = usr;
            ImportUserList = lst;
        }

        /// <summary>
        /// Sizes the progress bar when the control is shown. The maximum is five fixed steps plus
        /// one per import entry, so for 3 entries it is 8.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // A missing template reports completion at once, and the method still goes on to reset
            // the counter and size the bar.
            if (EditableUser == null)
            {
                updateFinished();
            }

            counter = 0;
            MaximumProgress = 5 + ImportUserList.Count;
            this.progressBar.Maximum = MaximumProgress;

            if (MaximumProgress == 0)
            {
                updateFinished();
            }
        }

        /// <summary>
        /// Steps done so far. UserControl_Loaded resets it, and the worker thread advances it.
        /// updateProgress reads it on the UI thread inside a synchronous Dispatcher.Invoke, so the
        /// bar shows the value just set.
        /// </summary>
        private int counter;

        /// <summary>
        /// Kept so cancelProcedure can abort the same thread that startProcedure started.
        /// </summary>
        private Thread t;
        /// <summary>
        /// Runs the import on its own thread so the UI thread stays free to redraw the progress bar
        /// between steps.
        /// </summary>
        public void startProcedure()
        {
            t = new Thread(new ThreadStart(updateProgressLoop));
            t.Name = "Default Master Progress Thread";
            t.Start();
        }

        public int MaximumProgress { get; set; }

        /// <summary>
        /// Waits two seconds, then aborts the worker. It returns false when Abort throws, for
        /// example when startProcedure was never called and t is still null. On abort, the worker's
        /// catch skips the error box but still calls updateFinished.
        /// </summary>
        public bool cancelProcedure()
        {
            try
            {
                // The empty catch keeps an interrupted sleep from preventing the abort that
                // follows.
                Thread.Sleep(2000);
            }
            catch (Exception)
            {
            }

            try
            {
                t.Abort();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }
        

        /// <summary>
        /// Runs on the worker thread: loads the saved users and defaults, builds one User per
        /// imported entry, backs up, saves the list and reports progress. Any exception ends in the
        /// catch below, which shows it and signals completion without saving.
        /// </summary>
        private void updateProgressLoop()
        {
            try
            {
                // If the file exists but TryOpen returns false, lstUser stays null instead of
                // becoming an empty list.
                UserList lstUser = null;
                if (File.Exists(Path.Combine(Settings.Default.AppDataPath, 
                    "omsip2lync.usersettings.xml")))
                {
                    // FileShare.ReadWrite lets other handles keep the file open. TryOpen is given
                    // a 20-second span, and the file is deserialized only when it returns true.
                    using (SafeFileStream s = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, 
                        "omsip2lync.usersettings.xml"),
                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (s.TryOpen(new TimeSpan(0, 0, 20)))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(UserList));
                            lstUser = (UserList)serializer.Deserialize(s.UnderlyingStream);
                            s.Close();
                        }
                    }
                }
                else
                {
                    Helper.WriteOutput(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.usersettings.xml") + " NOT FOUND");
                    // A missing file starts an empty list, so the save below creates the user
                    // settings file.
                    lstUser = new UserList();
                }

                DefaultUser defaultUser; 
                if (File.Exists(Path.Combine(Settings.Default.AppDataPath, 
                    "omsip2lync.defaultusersettings.xml")))
                {
                    using (SafeFileStream s = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath,
                        "omsip2lync.defaultusersettings.xml"), FileMode.Open, 
                        FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Assigned before TryOpen, so a file that cannot be opened still leaves
                        // empty defaults rather than an unassigned variable.
                        defaultUser = new DefaultUser();
                        if (s.TryOpen(new TimeSpan(0, 0, 20)))
                        {
                            using (TextReader reader = new StreamReader(s.UnderlyingStream))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(DefaultUser));
                                defaultUser = (DefaultUser)serializer.Deserialize(reader);
                                reader.Close();
                            }
                            s.Close();                        
                        }
                    }
                }
                else
                {
                    Helper.WriteOutput(Path.Combine(Settings.Default.AppDataPath, 
                        "omsip2lync.defaultusersettings.xml") + " NOT FOUND");
                    defaultUser = new DefaultUser();
                }
                               
                // First progress step, after both settings files are loaded. Every step is guarded
                // so the counter never passes MaximumProgress.
                if (counter < MaximumProgress)
                {
                    counter++;
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateProgress);
                }

                // Each entry advances the bar by one step. Entries with bAudioVideoDisabled count
                // toward progress but create no User.
                foreach (ImportUser usr in ImportUserList)
                {
                    if (!usr.bAudioVideoDisabled)
                    {
                        User u = new User(EditableUser);

                        // Unless the template's ServerFqdn is the literal <default>, the new user
                        // takes the entry's RegistrarPool. Otherwise u keeps the value the User
                        // constructor gave it.
                        if (EditableUser.ServerFqdn != "<default>")
                        {
                            u.ServerFqdn = usr.RegistrarPool;
                        }

                        // The template Uri sets the shape. If it starts with <prefix> and/or ends
                        // with <postfix>, the saved Uri keeps those markers, and the configured
                        // UriPrefix/UriPostfix is cut from the address where present. Example with
                        // UriPrefix ab, UriPostfix yz and address ab1234yz: Substring(2, 8 - 2 -
                        // 2) gives 1234, which is stored as <prefix>1234<postfix>.
                        if (EditableUser.Uri.StartsWith("<prefix>"))
                        {
                            if (EditableUser.Uri.EndsWith("<postfix>"))
                            {
                                if (usr.SipAddressWoSip.StartsWith(defaultUser.UriPrefix))
                                {
                                    if (usr.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                                    {
                                        u.Uri = "<prefix>" +
                                            usr.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length,
                                                usr.SipAddressWoSip.Length - defaultUser.UriPrefix.Length -
                                                defaultUser.UriPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        // The address has the prefix but not the postfix, so
                                        // everything after the prefix is kept.
                                        u.Uri = "<prefix>" +
                                            usr.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length) +
                                            "<postfix>";
                                    }
                                }
                                else
                                {
                                    // The address lacks the prefix, so only a trailing postfix is
                                    // cut. With the values above, 1234yz becomes
                                    // <prefix>1234<postfix>, and 1234 alone becomes
                                    // <prefix>1234<postfix> as well.
                                    if (usr.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                                    {
                                        u.Uri = "<prefix>" +
                                            usr.SipAddressWoSip.Substring(0,
                                                usr.SipAddressWoSip.Length -
                                                defaultUser.UriPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        u.Uri = "<prefix>" + usr.SipAddressWoSip +
                                            "<postfix>";
                                    }
                                }
                            }
                            else
                            {
                                // The template has <prefix> only, so a leading UriPrefix is
                                // stripped and no <postfix> is appended.
                                if (usr.SipAddressWoSip.StartsWith(defaultUser.UriPrefix))
                                {
                                    u.Uri = "<prefix>" +
                                        usr.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length);
                                }
                                else
                                {
                                    u.Uri = "<prefix>" + usr.SipAddressWoSip;
                                }
                            }
                        }
                        else
                        {
                            // The template has no <prefix>, so the address is kept from its start,
                            // and <postfix> is appended only if the template ends with it.
                            if (EditableUser.Uri.EndsWith("<postfix>"))
                            {
                                if (usr.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                                {
                                    u.Uri = usr.SipAddressWoSip.Substring(0,
                                        usr.SipAddressWoSip.Length - defaultUser.UriPostfix.Length) + "<postfix>";
                                }
                                else
                                {
                                    u.Uri = usr.SipAddressWoSip + "<postfix>";
                                }
                            }
                            else
                            {
                                // The template has no markers, so the address is used unchanged.
                                u.Uri = usr.SipAddressWoSip;
                            }
                        }

                        // FromAddress follows the same four template cases as Uri, built from
                        // LineURI with FromAddressPrefix and FromAddressPostfix.
                        if (EditableUser.FromAddress.StartsWith("<prefix>"))
                        {
                            if (EditableUser.FromAddress.EndsWith("<postfix>"))
                            {
                                if (usr.LineURI.StartsWith(defaultUser.FromAddressPrefix))
                                {
                                    if (usr.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                                    {
                                        u.FromAddress = "<prefix>" +
                                            usr.LineURI.Substring(defaultUser.FromAddressPrefix.Length,
                                                usr.LineURI.Length - defaultUser.FromAddressPrefix.Length -
                                                defaultUser.FromAddressPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        u.FromAddress = "<prefix>" +
                                            usr.LineURI.Substring(defaultUser.FromAddressPrefix.Length) +
                                            "<postfix>";
                                    }
                                }
                                else
                                {
                                    if (usr.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                                    {
                                        u.FromAddress = "<prefix>" +
                                            usr.LineURI.Substring(0,
                                                usr.LineURI.Length -
                                                defaultUser.FromAddressPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        u.FromAddress = "<prefix>" + usr.LineURI +
                                            "<postfix>";
                                    }
                                }
                            }
                            else
                            {
                                if (usr.LineURI.StartsWith(defaultUser.FromAddressPrefix))
                                {
                                    u.FromAddress = "<prefix>" +
                                        usr.LineURI.Substring(defaultUser.FromAddressPrefix.Length);
                                }
                                else
                                {
                                    u.FromAddress = "<prefix>" + usr.LineURI;
                                }
                            }
                        }
                        else
                        {
                            if (EditableUser.FromAddress.EndsWith("<postfix>"))
                            {
                                if (usr.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                                {
                                    u.FromAddress = usr.LineURI.Substring(0,
                                        usr.LineURI.Length - defaultUser.FromAddressPostfix.Length) + "<postfix>";
                                }
                                else
                                {
                                    u.FromAddress = usr.LineURI + "<postfix>";
                                }
                            }
                            else
                            {
                                u.FromAddress = usr.LineURI;
                            }
                        }

                        // ForwardAddress follows the same four template cases, built from
                        // TelephoneNumber with ForwardAddressPrefix and ForwardAddressPostfix.
                        if (EditableUser.ForwardAddress.StartsWith("<prefix>"))
                        {
                            if (EditableUser.ForwardAddress.EndsWith("<postfix>"))
                            {
                                if (usr.TelephoneNumber.StartsWith(defaultUser.ForwardAddressPrefix))
                                {
                                    if (usr.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                                    {
                                        u.ForwardAddress = "<prefix>" +
                                            usr.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length,
                                                usr.TelephoneNumber.Length - defaultUser.ForwardAddressPrefix.Length -
                                                defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        u.ForwardAddress = "<prefix>" +
                                            usr.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length) +
                                            "<postfix>";
                                    }
                                }
                                else
                                {
                                    if (usr.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                                    {
                                        u.ForwardAddress = "<prefix>" +
                                            usr.TelephoneNumber.Substring(0,
                                                usr.TelephoneNumber.Length -
                                                defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                                    }
                                    else
                                    {
                                        u.ForwardAddress = "<prefix>" + usr.TelephoneNumber +
                                            "<postfix>";
                                    }
                                }
                            }
                            else
                            {
                                if (usr.TelephoneNumber.StartsWith(defaultUser.ForwardAddressPrefix))
                                {
                                    u.ForwardAddress = "<prefix>" +
                                        usr.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length);
                                }
                                else
                                {
                                    u.ForwardAddress = "<prefix>" + usr.TelephoneNumber;
                                }
                            }
                        }
                        else
                        {
                            if (EditableUser.ForwardAddress.EndsWith("<postfix>"))
                            {
                                if (usr.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                                {
                                    u.ForwardAddress = usr.TelephoneNumber.Substring(0,
                                        usr.TelephoneNumber.Length - defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                                }
                                else
                                {
                                    u.ForwardAddress = usr.TelephoneNumber + "<postfix>";
                                }
                            }
                            else
                            {
                                u.ForwardAddress = usr.TelephoneNumber;
                            }
                        }


                        // The user is added only when FindUserByUri returns null for the built
                        // Uri. Each added user gets a fresh GUID string as its Id.
                        if (lstUser.FindUserByUri(u.Uri) == null)
                        {
                            u.Id = Guid.NewGuid().ToString();
                            lstUser.Add(u);
                        }
                    }
                    // One step per entry, whether or not a User was added.
                    if (counter < MaximumProgress)
                    {
                        counter++;
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateProgress);
                    }
                }

                // The backup is taken before FileMode.Create below truncates the user settings
                // file.
                Helper.BackupSettingsFiles();
                using (SafeFileStream s = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, 
                    "omsip2lync.usersettings.xml"),
                        FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // If TryOpen returns false, nothing is written, and the run still goes on to
                    // report completion below.
                    if (s.TryOpen(new TimeSpan(0, 0, 20)))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(UserList));
                        serializer.Serialize(s.UnderlyingStream, lstUser);
                        s.Close();
                    }
                }

                // Two further steps. With 3 entries the counter reads 1 after loading and 4 after
                // the entries, then 5 and 6 here.
                if (counter < MaximumProgress)
                {
                    counter++;
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateProgress);
                }

                if (counter < MaximumProgress)
                {
                    counter++;
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateProgress);
                }

                // Sets the counter to the maximum, 8 for 3 entries, so the bar ends full however
                // many steps were counted.
                counter = MaximumProgress;
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateProgress);

                // Completion is reported on the UI thread, so the registered callbacks run there.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateFinished);
            }
            catch (Exception x)
            {
                // A failure is shown first, so the user knows the import was not saved (a cancel
                // aborts the thread and is no failure).
                if (!(x is ThreadAbortException))
                {
                    // FindResource runs inside the dispatched action, on the UI thread that owns
                    // the control and its resources.
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => Xceed.Wpf.Toolkit.MessageBox.Show(x.Message, "Exception", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.None, (System.Windows.Style)this.FindResource("ExclamationMessageBox"))));
                }
                // Completion is signalled on failure as well, including after the
                // ThreadAbortException from cancelProcedure.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (RefreshDelegate)updateFinished);
            }
        }

        private void updateProgress()
        {
            // Runs on the UI thread through Dispatcher.Invoke, because progressBar belongs to that
            // thread.
            this.progressBar.Value = counter;
        }

        private void updateFinished()
        {
            // Index loop over the list as it stands. Callbacks run one after another, and an
            // exception in one stops the ones after it.
            for (int c = 0; c < procedureCompleteDelegates.Count; c++)
            {
                procedureCompleteDelegates[c].Invoke();
            }
        }
    }
}
