/*
 * Shows, as a confirmation step of the procedure dialog, the settings each imported user would
 * receive. When the control loads, it reads default user settings from an XML file in the
 * application data folder. For every import entry whose audio/video flag is not set, it builds a
 * User from the edited template user and fills in the server, URI, from address and forward
 * address from that entry. Each result is added to UserListDisplay as a ComputedUser, and the
 * bound properties raise PropertyChanged. Loading depends on EditableUser and ImportUserList
 * already being set, as the two-argument constructor does.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Xml.Serialization;
using LANRORIA.Lync.OMSip2Lync.Configurator.Model;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    /// <summary>
    ///     Interaction logic for ucimportuserconfirm.xaml
    /// </summary>
    public partial class ImportUserConfirm : UserControl, IProcedureComponent, INotifyPropertyChanged
    {
        /// <summary>
        /// Property name passed to OnPropertyChanged when ImportUserList is replaced.
        /// </summary>
        public const string ImportUserListPropertyName = "ImportUserList";

        /// <summary>
        /// Import entries supplied by the two-argument constructor; UserControl_Loaded reads them.
        /// </summary>
        private ObservableCollection<ImportUser> _lstImportUser;

        public const string SelectedUserPropertyName = "SelectedUser";

        /// <summary>
        /// Row currently selected in the computed user list.
        /// </summary>
        private ComputedUser _lvwiSelectedUser;

        public const string UserListDisplayPropertyName = "UserListDisplay";

        /// <summary>
        /// Computed rows, rebuilt as a new collection each time the control loads.
        /// </summary>
        private ObservableCollection<ComputedUser> _lstUserDisplay;

        /// <summary>
        /// Initial values for Headline, Message and KeyText; the setters below raise
        /// PropertyChanged only when a new value differs.
        /// </summary>
        private string m_headline = "Summary";

        private string m_message = "Following Settings were made for the User";

        private string m_keyText = "Summary";
        /// <summary>
        /// Notifies only on an actual change, so assigning the same string fires no event.
        /// </summary>
        public string Headline
        {
            get { return m_headline; }
            set
            {
                if (m_headline != value)
                {
                    m_headline = value;
                    OnPropertyChanged("Headline");
                }
            }
        }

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

        public string KeyText
        {
            get { return m_keyText; }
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
        /// Always true, because nothing on this step is checked.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// Always the empty string, matching IsValid always being true.
        /// </summary>
        public string ValidationErrorText
        {
            get { return ""; }
        }

        /// <summary>
        /// Raises a change only when a different collection instance is assigned; adding to or
        /// removing from the current collection does not go through this setter.
        /// </summary>
        public ObservableCollection<ImportUser> ImportUserList
        {
            get { return _lstImportUser; }

            set
            {
                // Reference comparison: assigning the same instance returns without notifying.
                if (_lstImportUser == value)
                {
                    return;
                }

                ObservableCollection<ImportUser> oldValue = _lstImportUser;
                _lstImportUser = value;

                OnPropertyChanged(ImportUserListPropertyName);
            }
        }

        /// <summary>
        /// Bound to the selected row of the display list; it notifies only when a different
        /// ComputedUser instance is set.
        /// </summary>
        public ComputedUser SelectedUser
        {
            get { return _lvwiSelectedUser; }

            set
            {
                if (_lvwiSelectedUser == value)
                {
                    return;
                }

                ComputedUser oldValue = _lvwiSelectedUser;
                _lvwiSelectedUser = value;

                OnPropertyChanged(SelectedUserPropertyName);
            }
        }

        /// <summary>
        /// Assigned in UserControl_Loaded; replacing it notifies the view so it rebinds to the new
        /// collection.
        /// </summary>
        public ObservableCollection<ComputedUser> UserListDisplay
        {
            get { return _lstUserDisplay; }

            set
            {
                if (_lstUserDisplay == value)
                {
                    return;
                }

                ObservableCollection<ComputedUser> oldValue = _lstUserDisplay;
                _lstUserDisplay = value;

                OnPropertyChanged(UserListDisplayPropertyName);
            }
        }

        #region -> OnPropertyChanged

        /// <summary>Event to notify property notifications subscribers.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Send a notification to UI that a property has been changed/updated.</summary>
        /// <param name="propertyName">Name of the property that has been changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so the check avoids invoking a null delegate.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion -> OnPropertyChanged

        #region Constructor

        /// <summary>
        /// Leaves EditableUser and ImportUserList unset; UserControl_Loaded reads both, so they
        /// must be assigned before the control loads.
        /// </summary>
        public ImportUserConfirm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Template user: each computed row starts from a User built from it, and its Uri,
        /// FromAddress and ForwardAddress placeholders decide how each address is formed.
        /// </summary>
        public User EditableUser { get; set; }

        /// <summary>
        /// Sets the template and the import entries that UserControl_Loaded turns into computed
        /// rows.
        /// </summary>
        public ImportUserConfirm(User usr, ObservableCollection<ImportUser> lst)
        {
            InitializeComponent();
            EditableUser = usr;
            ImportUserList = lst;
        }

        /// <summary>
        /// Builds UserListDisplay: it loads the defaults first, because their prefixes and
        /// postfixes are stripped from each imported address before the placeholders are added.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stays a new DefaultUser if the file is missing or cannot be opened in time.
            DefaultUser defaultUser = new DefaultUser();

            if (File.Exists(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml")))
            {
                using (
                    SafeFileStream FS = new SafeFileStream(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml"),
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Waits up to 20 seconds for the file; if the open does not succeed, the new
                    // DefaultUser above is kept.
                    if (FS.TryOpen(new System.TimeSpan(0, 0, 20)))
                    {
                        XmlSerializer DeSerializer = new XmlSerializer(typeof(DefaultUser));
                        defaultUser = (DefaultUser)DeSerializer.Deserialize(FS.UnderlyingStream);
                        FS.Close();
                    }
                }
            }
            else
            {
                // A missing file is only logged, and the computation continues with the new
                // DefaultUser.
                Helper.WriteOutput(Path.Combine(Settings.Default.AppDataPath, "omsip2lync.defaultusersettings.xml") + " NOT FOUND");
            }

            // A fresh collection on each load, so loading again replaces the rows instead of
            // appending to them.
            UserListDisplay = new ObservableCollection<ComputedUser>();

            foreach (ImportUser I in ImportUserList)
            {
                // Entries with audio/video disabled get no row at all.
                if (I.bAudioVideoDisabled) continue;

                User U = new User(EditableUser);

                // Only the literal "<default>" keeps the template's server; any other value is
                // replaced by the entry's registrar pool.
                if (EditableUser.ServerFqdn != "<default>")
                {
                    U.ServerFqdn = I.RegistrarPool;
                }

                if (EditableUser.Uri.StartsWith("<prefix>"))
                {
                    if (EditableUser.Uri.EndsWith("<postfix>"))
                    {
                        if (I.SipAddressWoSip.StartsWith(defaultUser.UriPrefix))
                        {
                            if (I.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                            {
                                // If the prefix and postfix overlap in an address shorter than
                                // both together, the computed length is negative and Substring
                                // throws.
                                U.Uri = "<prefix>" + I.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length, I.SipAddressWoSip.Length - defaultUser.UriPrefix.Length - defaultUser.UriPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                // The postfix is absent, so everything after the prefix is kept.
                                U.Uri = "<prefix>" + I.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length) + "<postfix>";
                            }
                        }
                        else
                        {
                            if (I.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                            {
                                // The prefix is absent, so only the trailing postfix is cut off.
                                U.Uri = "<prefix>" + I.SipAddressWoSip.Substring(0, I.SipAddressWoSip.Length - defaultUser.UriPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                U.Uri = "<prefix>" + I.SipAddressWoSip + "<postfix>";
                            }
                        }
                    }
                    else
                    {
                        // The template only starts with "<prefix>", so only the default prefix is
                        // stripped and no postfix placeholder is added.
                        if (I.SipAddressWoSip.StartsWith(defaultUser.UriPrefix))
                        {
                            U.Uri = "<prefix>" + I.SipAddressWoSip.Substring(defaultUser.UriPrefix.Length);
                        }
                        else
                        {
                            U.Uri = "<prefix>" + I.SipAddressWoSip;
                        }
                    }
                }
                else if (EditableUser.Uri.EndsWith("<postfix>"))
                {
                    // The template only ends with "<postfix>": the default postfix is stripped if
                    // present, then "<postfix>" is appended.
                    if (I.SipAddressWoSip.EndsWith(defaultUser.UriPostfix))
                    {
                        U.Uri = I.SipAddressWoSip.Substring(0, I.SipAddressWoSip.Length - defaultUser.UriPostfix.Length) + "<postfix>";
                    }
                    else
                    {
                        U.Uri = I.SipAddressWoSip + "<postfix>";
                    }
                }
                else
                {
                    // The template has no leading or trailing placeholder, so the raw address is
                    // used unchanged.
                    U.Uri = I.SipAddressWoSip;
                }

                // The from address follows the same four cases as the URI, using the entry's
                // LineURI and the FromAddress prefix and postfix from the defaults.
                if (EditableUser.FromAddress.StartsWith("<prefix>"))
                {
                    if (EditableUser.FromAddress.EndsWith("<postfix>"))
                    {
                        if (I.LineURI.StartsWith(defaultUser.FromAddressPrefix))
                        {
                            if (I.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                            {
                                // For example, with prefix "tel:" and postfix ";ext=1",
                                // "tel:+100;ext=1" (length 14) gives Substring(4, 14-4-6 = 4) =
                                // "+100".
                                U.FromAddress = "<prefix>" + I.LineURI.Substring(defaultUser.FromAddressPrefix.Length, I.LineURI.Length - defaultUser.FromAddressPrefix.Length - defaultUser.FromAddressPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                U.FromAddress = "<prefix>" + I.LineURI.Substring(defaultUser.FromAddressPrefix.Length) + "<postfix>";
                            }
                        }
                        else
                        {
                            if (I.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                            {
                                U.FromAddress = "<prefix>" + I.LineURI.Substring(0, I.LineURI.Length - defaultUser.FromAddressPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                U.FromAddress = "<prefix>" + I.LineURI + "<postfix>";
                            }
                        }
                    }
                    else
                    {
                        if (I.LineURI.StartsWith(defaultUser.FromAddressPrefix))
                        {
                            U.FromAddress = "<prefix>" + I.LineURI.Substring(defaultUser.FromAddressPrefix.Length);
                        }
                        else
                        {
                            U.FromAddress = "<prefix>" + I.LineURI;
                        }
                    }
                }
                else if (EditableUser.FromAddress.EndsWith("<postfix>"))
                {
                    // Postfix-only template: "<postfix>" is appended after any default postfix is
                    // removed.
                    if (I.LineURI.EndsWith(defaultUser.FromAddressPostfix))
                    {
                        U.FromAddress = I.LineURI.Substring(0, I.LineURI.Length - defaultUser.FromAddressPostfix.Length) + "<postfix>";
                    }
                    else
                    {
                        U.FromAddress = I.LineURI + "<postfix>";
                    }
                }
                else
                {
                    // No placeholders in the template's from address, so LineURI is copied as is.
                    U.FromAddress = I.LineURI;
                }

                // The forward address follows the same case scheme, using the entry's
                // TelephoneNumber and the ForwardAddress prefix and postfix.
                if (EditableUser.ForwardAddress.StartsWith("<prefix>"))
                {
                    if (EditableUser.ForwardAddress.EndsWith("<postfix>"))
                    {
                        if (I.TelephoneNumber.StartsWith(defaultUser.ForwardAddressPrefix))
                        {
                            if (I.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                            {
                                U.ForwardAddress = "<prefix>" + I.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length, I.TelephoneNumber.Length - defaultUser.ForwardAddressPrefix.Length - defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                U.ForwardAddress = "<prefix>" + I.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length) + "<postfix>";
                            }
                        }
                        else
                        {
                            if (I.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                            {
                                U.ForwardAddress = "<prefix>" + I.TelephoneNumber.Substring(0, I.TelephoneNumber.Length - defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                            }
                            else
                            {
                                U.ForwardAddress = "<prefix>" + I.TelephoneNumber + "<postfix>";
                            }
                        }
                    }
                    else
                    {
                        if (I.TelephoneNumber.StartsWith(defaultUser.ForwardAddressPrefix))
                        {
                            U.ForwardAddress = "<prefix>" + I.TelephoneNumber.Substring(defaultUser.ForwardAddressPrefix.Length);
                        }
                        else
                        {
                            U.ForwardAddress = "<prefix>" + I.TelephoneNumber;
                        }
                    }
                }
                else if (EditableUser.ForwardAddress.EndsWith("<postfix>"))
                {
                    // Postfix-only template for the forward address.
                    if (I.TelephoneNumber.EndsWith(defaultUser.ForwardAddressPostfix))
                    {
                        U.ForwardAddress = I.TelephoneNumber.Substring(0, I.TelephoneNumber.Length - defaultUser.ForwardAddressPostfix.Length) + "<postfix>";
                    }
                    else
                    {
                        U.ForwardAddress = I.TelephoneNumber + "<postfix>";
                    }
                }
                else
                {
                    // No placeholders in the template's forward address, so TelephoneNumber is
                    // copied unchanged.
                    U.ForwardAddress = I.TelephoneNumber;
                }

                // Each add to the ObservableCollection is reported to any view already bound to
                // UserListDisplay.
                UserListDisplay.Add(new ComputedUser(U));
            }
        }
        #endregion

        /// <summary>
        /// Nothing is released on unload; the computed rows remain until the next load replaces
        /// them.
        /// </summary>
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }
    }
}
