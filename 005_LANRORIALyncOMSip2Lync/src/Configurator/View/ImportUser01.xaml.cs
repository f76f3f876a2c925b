/*
 * A WPF user control that edits one User's server FQDN and port inside a procedure dialog. Each
 * value can either follow the global default settings or hold an explicit entry. On load it reads
 * the global defaults and, if a user was supplied, that user's stored markers and computed values.
 * On unload it writes the choices back using "<default>" and "<empty>" markers. Each setter raises
 * change notifications for itself and for the matching Result property, so bound views show the
 * value that currently applies.
 */
using System.Linq;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;
using System.Windows.Controls;
using System.ComponentModel;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    /// <summary>
    /// Interaction Logic for ImportUser01.xaml
    /// </summary>
    public partial class ImportUser01 : UserControl, IProcedureComponent, INotifyPropertyChanged
    {
        #region implement interface IProfileComponent
        /// <summary>
        /// Fixed texts the procedure dialog shows for this step; they are replaced only if a caller
        /// assigns new values.
        /// </summary>
        private string m_headline = "Lync Server";
        public string Headline
        {
            get { return m_headline; }
            set
            {
                // Notifies only on a real change, so setting the same string twice raises no
                // event.
                if (m_headline != value)
                {
                    m_headline = value;
                    OnPropertyChanged("HeadLine");
                }
            }
        }

        private string m_message = "Connection Information to Lync Server";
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

        #endregion implement interface IProfileComponent

        #region implements_IProcedureComponent
        private string m_keyText = "Lync Server";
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
        /// This page always reports itself valid with an empty error text, so the dialog never
        /// blocks on its input.
        /// </summary>
        public bool IsValid { get { return true; } }

        public string ValidationErrorText { get { return ""; } }
        #endregion implements_IProcedureComponent

        #region implement property changed
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers PropertyChanged is null, so nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion implement property changed

        /// <summary>
        /// Starts true, so until Loaded reads a user, ResultServerPort returns DefaultServerPort.
        /// </summary>
        private bool m_bUseDefaultServerPort = true;
        private string m_sServerPort;
        private string m_sDefaultServerPort;

        /// <summary>
        /// Initial text shown until Loaded overwrites it; it stays if no user was supplied.
        /// </summary>
        private string m_sServerFqdn = "<from User>";
        private string m_sDefaultServerFqdn;
        private bool m_bUseDefaultServerFqdn = true;

        /// <summary>
        /// With this constructor EditableUser stays null, so Loaded fills only the defaults and
        /// Unloaded writes nothing back.
        /// </summary>
        public ImportUser01()
        {
            InitializeComponent();
        }

        public User EditableUser { get; set; }

        /// <summary>
        /// The given user is edited in place: Unloaded writes its results straight into this
        /// object.
        /// </summary>
        public ImportUser01(User usr)
        {
            InitializeComponent();
            EditableUser = usr;
        }

        public string ServerPort
        {
            get
            {
                return m_sServerPort;
            }
            set
            {
                if (m_sServerPort != value)
                {
                    m_sServerPort = value;
                    OnPropertyChanged("ServerPort");
                    // ResultServerPort is derived from this value, so its binding must be told to
                    // re-read as well.
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        public string DefaultServerPort
        {
            get
            {
                return m_sDefaultServerPort;

            }
            set
            {
                if (m_sDefaultServerPort != value)
                {
                    m_sDefaultServerPort = value;
                    OnPropertyChanged("DefaultServerPort");
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        public bool UseDefaultServerPort
        {
            get
            {
                return m_bUseDefaultServerPort;
            }
            set
            {
                if (m_bUseDefaultServerPort != value)
                {
                    m_bUseDefaultServerPort = value;
                    OnPropertyChanged("UseDefaultServerPort");
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        public string ServerFqdn
        {
            get
            {
                return m_sServerFqdn;
            }
            set
            {
                if (m_sServerFqdn != value)
                {
                    m_sServerFqdn = value;
                    OnPropertyChanged("ServerFqdn");
                    OnPropertyChanged("ResultServerFqdn");
                }
            }
        }

        private string m_sResultServerFqdn;
        /// <summary>
        /// The getter derives the value from the flag: when UseDefaultServerFqdn is true it returns
        /// DefaultServerFqdn whatever ServerFqdn holds, otherwise ServerFqdn.
        /// </summary>
        public string ResultServerFqdn
        {
            get
            {
                if (UseDefaultServerFqdn)
                {
                    return DefaultServerFqdn;
                }
                else
                {
                    return ServerFqdn;
                }
            }
            set
            {
                if (m_sResultServerFqdn != value)
                {
                    m_sResultServerFqdn = value;
                    OnPropertyChanged("ResultServerFqdn");
                }
            }
        }

        public string DefaultServerFqdn
        {
            get
            {
                return m_sDefaultServerFqdn;
            }
            set
            {
                if (m_sDefaultServerFqdn != value)
                {
                    m_sDefaultServerFqdn = value;
                    OnPropertyChanged("DefaultServerFqdn");
                    // A new default changes ResultServerFqdn only while the default is in use, but
                    // it is announced either way.
                    OnPropertyChanged("ResultServerFqdn");
                }
            }
        }

        public bool UseDefaultServerFqdn
        {
            get
            {
                return m_bUseDefaultServerFqdn;
            }
            set
            {
                if (m_bUseDefaultServerFqdn != value)
                {
                    m_bUseDefaultServerFqdn = value;
                    OnPropertyChanged("UseDefaultServerFqdn");
                    OnPropertyChanged("ResultServerFqdn");
                }
            }
        }

        private string m_sResultServerPort;
        /// <summary>
        /// Same choice as ResultServerFqdn: if UseDefaultServerPort is true the default port is
        /// returned, otherwise the explicit ServerPort.
        /// </summary>
        public string ResultServerPort
        {
            get
            {
                if (UseDefaultServerPort)
                {
                    return DefaultServerPort;
                }
                return ServerPort;
            }
            set
            {
                if (m_sResultServerPort != value)
                {
                    m_sResultServerPort = value;
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        /// <summary>
        /// Defaults are set before the user's values so that the Result properties resolve against
        /// the current global settings as soon as the flags are applied.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DefaultServerFqdn = DefaultUser.GlobalDefaultUserSettings.ServerFqdn;
            DefaultServerPort = DefaultUser.GlobalDefaultUserSettings.ServerPort;

            if (EditableUser != null)
            {
                ComputedUser computedUser = new ComputedUser(EditableUser);
                // The flag is true only when the stored value is exactly the "<default>" marker;
                // any other stored text, including "<empty>", selects explicit editing.
                UseDefaultServerFqdn = EditableUser.ServerFqdn == "<default>";
                // The edit box is filled from the computed user rather than from the stored
                // marker, so the user sees a resolved value even while the default is in use.
                ServerFqdn = computedUser.ServerFqdn;

                UseDefaultServerPort = EditableUser.ServerPort == "<default>";
                ServerPort = computedUser.ServerPort;
            }
        }

        /// <summary>
        /// Writes the choices back into the user when the control leaves the view; the FQDN and the
        /// port follow the same three-way rule.
        /// </summary>
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (EditableUser != null)
            {
                // save computed values.

                if (UseDefaultServerFqdn)
                {
                    EditableUser.ServerFqdn = "<default>";
                }
                else
                {
                    // A null or empty explicit entry is stored as "<empty>", which keeps it
                    // distinct from "<default>" when the user is read again on the next load.
                    if (string.IsNullOrEmpty(ServerFqdn))
                    {
                        EditableUser.ServerFqdn = "<empty>";
                    }
                    else
                    {
                        EditableUser.ServerFqdn = ServerFqdn;
                    }
                }

                // With the default in use, any port typed into the box is dropped and only the
                // marker is stored.
                if (UseDefaultServerPort)
                {
                    EditableUser.ServerPort = "<default>";
                }
                else
                {
                    if (string.IsNullOrEmpty(ServerPort))
                    {
                        EditableUser.ServerPort = "<empty>";
                    }
                    else
                    {
                        EditableUser.ServerPort = ServerPort;
                    }
                }

            }
        }
    }
}
