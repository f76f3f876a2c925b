/*
 * Edits a user's Lync server FQDN and port for one step of a procedure dialog, where each value is
 * either the user's own entry or the global default. On load, FillModel reads the global defaults
 * and the edited user into bindable properties. Each setter raises PropertyChanged for itself and
 * also for the matching Result property, whose getter picks the default or the own value from the
 * checkbox state. On unload, the choices are written back to EditableUser using "<default>" and
 * "<empty>" markers. EditableUser has to be set before the Loaded event for the fields to start
 * from it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    public partial class AddEditUser01 : UserControl, IProcedureComponent, INotifyPropertyChanged
    {
        /// <summary>
        /// User Info
        /// </summary>
        /// <remarks>This Property replaces the IProcedureComponent.SetDataContext thing.</remarks>
        public User EditableUser { get; set; }

        /// <summary>
        /// Init User Control
        /// </summary>
        public AddEditUser01()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Init User Control
        /// </summary>
        public AddEditUser01(User usr)
            : this()
        {
            // EditableUser is read only in FillModel on Loaded and written only on Unloaded, so
            // setting it here before the control loads makes the edit fields start from this user.
            EditableUser = usr;
        }

        /// <summary>
        /// Server Port
        /// </summary>
        public string ServerPort
        {
            get { return m_sServerPort; }
            set
            {
                if (m_sServerPort != value)
                {
                    m_sServerPort = value;
                    OnPropertyChanged("ServerPort");
                    // ResultServerPort's getter reads ServerPort, so it is notified too; without
                    // this, anything bound to the resulting port would stay stale after an edit.
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        /// <summary>
        /// Default Server Port
        /// </summary>
        public string DefaultServerPort
        {
            get { return m_sDefaultServerPort; }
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

        /// <summary>
        /// State of ServerPort checkbox
        /// </summary>
        public bool UseDefaultServerPort
        {
            get { return m_bUseDefaultServerPort; }
            set
            {
                if (m_bUseDefaultServerPort != value)
                {
                    m_bUseDefaultServerPort = value;
                    OnPropertyChanged("UseDefaultServerPort");
                    // Toggling the checkbox switches the source of ResultServerPort: true returns
                    // DefaultServerPort, false returns ServerPort.
                    OnPropertyChanged("ResultServerPort");
                }
            }
        }

        /// <summary>
        /// Server FQDN
        /// </summary>
        public string ServerFqdn
        {
            get { return m_sServerFqdn; }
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

        /// <summary>
        /// Default Server FQDN
        /// </summary>
        public string DefaultServerFqdn
        {
            get { return m_sDefaultServerFqdn; }
            set
            {
                if (m_sDefaultServerFqdn != value)
                {
                    m_sDefaultServerFqdn = value;
                    OnPropertyChanged("DefaultServerFqdn");
                    OnPropertyChanged("ResultServerFqdn");
                }
            }
        }

        /// <summary>
        /// State of ServerFqdn checkbox
        /// </summary>
        public bool UseDefaultServerFqdn
        {
            get { return m_bUseDefaultServerFqdn; }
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

        /// <summary>
        /// Resulting Server FQDN
        /// </summary>
        public string ResultServerFqdn
        {
            get
            {
                // The value is computed from the checkbox on every read, so it is null when the
                // chosen source has not been filled yet.
                if (UseDefaultServerFqdn)
                    return DefaultServerFqdn;
                else
                    return ServerFqdn;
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

        /// <summary>
        /// Resulting Server Port
        /// </summary>
        public string ResultServerPort
        {
            get
            {
                // Same choice as ResultServerFqdn: with the checkbox set, a user port of "5061" is
                // ignored and DefaultServerPort is returned instead.
                if (UseDefaultServerPort)
                    return DefaultServerPort;
                else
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
        #region private

        /// <summary>
        /// Fills the model when the control is loaded
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FillModel();
        }

        /// <summary>
        /// Fill UserControl model properties
        /// </summary>
        internal void FillModel()
        {
            // Defaults are loaded before the user check, so the Result properties show the global
            // values even when EditableUser is null.
            DefaultServerFqdn = DefaultUser.GlobalDefaultUserSettings.ServerFqdn;
            DefaultServerPort = DefaultUser.GlobalDefaultUserSettings.ServerPort;

            if (EditableUser != null)
            {
                // The text fields take their values from ComputedUser, while the checkbox state is
                // taken from the raw stored values of EditableUser.
                ComputedUser computedUser = new ComputedUser(EditableUser);

                // A stored ServerFqdn of "<default>" sets the checkbox, and ResultServerFqdn then
                // returns the global default. Any other stored value clears it.
                UseDefaultServerFqdn = (EditableUser.ServerFqdn == "<default>");
                ServerFqdn = computedUser.ServerFqdn;

                // The port follows the same rule as the FQDN: only the exact marker "<default>"
                // selects the global value.
                UseDefaultServerPort = (EditableUser.ServerPort == "<default>");
                ServerPort = computedUser.ServerPort;
            }
        }

        #endregion //private
        // INotifyPropertyChanged Interface 
        #region private data
        private string m_sServerPort;
        private string m_sDefaultServerPort;

        /// <summary>
        /// Both checkboxes start true, so with no EditableUser the control shows and reports the
        /// global defaults.
        /// </summary>
        private bool m_bUseDefaultServerPort = true;

        private string m_sServerFqdn;
        private string m_sDefaultServerFqdn;

        private bool m_bUseDefaultServerFqdn = true;

        private string m_sResultServerFqdn;
        private string m_sResultServerPort;
        #endregion 

        #region INotifyPropertyChanged Member

        /// <summary>
        /// INotifyPropertyChanged Interface implementation
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify changes to UserControl model properties
        /// </summary>
        /// <param name="propertyName">Property name</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // Raising the event with no subscribers would throw, so it is skipped when no handler
            // is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion 

        /// <summary>
        /// Writes the edited values back to the user
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Edits are saved only when the control unloads. With no EditableUser, nothing is
            // written and the edits are lost.
            if (EditableUser != null)
            {
                // When the default is chosen, the marker "<default>" is stored instead of the
                // default's current value, so the user keeps following the global setting if it
                // changes later.
                if (UseDefaultServerFqdn)
                    EditableUser.ServerFqdn = "<default>";
                else
                {
                    // An own value that is null or "" is stored as "<empty>", which keeps it
                    // distinct from "<default>". For example, a cleared checkbox with a blank
                    // field stores "<empty>".
                    if (String.IsNullOrEmpty(ServerFqdn))
                        EditableUser.ServerFqdn = "<empty>";
                    else
                        EditableUser.ServerFqdn = ServerFqdn;
                }

                // The port is written back with the same rules: "<default>" when the checkbox is
                // set, "<empty>" for a blank field, and the typed text otherwise.
                if (UseDefaultServerPort)
                    EditableUser.ServerPort = "<default>";
                else
                {
                    if (String.IsNullOrEmpty(ServerPort))
                        EditableUser.ServerPort = "<empty>";
                    else
                        EditableUser.ServerPort = ServerPort;
                }
            }
        }



        #region IProcedureComponent Members

        /// <summary>
        /// Headline, Message and KeyText are the texts this step exposes through
        /// IProcedureComponent. Their setters raise PropertyChanged so that bound text updates.
        /// </summary>
        private string m_headline = "Lync Server";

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
        /// This step always reports itself as valid, so any FQDN or port string, blank included, is
        /// accepted.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }


        public string ValidationErrorText
        {
            // There is never an error text to show, which is consistent with IsValid always
            // returning true.
            get { return ""; }
        }

        #endregion IProcedureComponent
    }
}
