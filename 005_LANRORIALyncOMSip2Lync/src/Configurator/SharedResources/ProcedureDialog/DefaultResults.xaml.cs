/*
 * Default results page for a procedure dialog, built as a WPF user control whose key, headline and
 * message are bindable properties. Setters raise PropertyChanged only on an actual change, which
 * keeps bound text in step without redundant notifications. As an IProcedureComponent it always
 * reports valid with no error text, and the field defaults supply placeholder text until a caller
 * sets its own.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    public partial class DefaultResults : System.Windows.Controls.UserControl, IProcedureComponent, INotifyPropertyChanged
    {
        #region Fields

        private string m_headline = "Results";
        private string m_message = "This is the default results for the ProcedureDialog;  it's not very interesting as you can see.  More useful versions of this would indicate some results of the procedure, and may also include log files and the ability to save aforementioned log files.";
        private string m_keyText = "Results";

        #endregion

        #region Constructor

        public DefaultResults()
        {
            // Builds the visuals declared in the matching XAML, and must run before bindings
            // resolve.
            InitializeComponent();
        }

        #endregion

        #region Properties

        //define this in your subclass as a unique identifier for the particular page
        public string KeyText
        {
            get { return m_keyText; }
            set
            {
                // Value equality on strings means reassigning the same text sends no notification.
                if (this.m_keyText != value)
                {
                    m_keyText = value;
                    this.OnPropertyChanged("KeyText");
                }
            }
        }

        public string Headline
        {
            get { return m_headline; }
            set
            {
                if (this.m_headline != value)
                {
                    m_headline = value;
                    this.OnPropertyChanged("Headline");
                }
            }
        }

        public string Message
        {
            get { return m_message; }
            set
            {
                if (this.m_message != value)
                {
                    m_message = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Always true, because the page only displays text.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        public string ValidationErrorText
        {
            get { return ""; }
        }

        #endregion

        #region Methods

        #region INotify patter code
        protected void OnPropertyChanged(string propertyName)
        {
            // The null check avoids a NullReferenceException when no handler has subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion // INotifyPropertyChanged Members
        #endregion
    }
}
