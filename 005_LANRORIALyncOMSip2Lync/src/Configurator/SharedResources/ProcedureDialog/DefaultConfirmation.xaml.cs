/*
 * Code-behind for the default confirmation page of the procedure dialog, holding a headline, a
 * message and a key text that views can bind to. Each of the three setters stores a new value only
 * when it differs from the current one, then raises PropertyChanged with the property's name, so
 * bound views refresh without duplicate notifications. The page always counts as valid and has no
 * error text.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    /// <summary>
    /// Interaction logic for DefaultConfirmation.xaml
    /// </summary>
    public partial class DefaultConfirmation : UserControl, IProcedureComponent, INotifyPropertyChanged
    { 
        public string Headline
        {
            get { return m_headline; }
            set
            {
                if (m_headline != value)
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
                if (m_message != value)
                {
                    m_message = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the event to a local first means a handler removed on another thread between
            // the null check and the call cannot cause a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        private string m_headline = "Confirmation";
        /// <summary>
        /// Initial value returned by Message until a caller sets a different one.
        /// </summary>
        private string m_message = "This is the default confirmation for the ProcedureDialog; it's not very interesting as you can see. More useful versions of this should indicate a summary of settings made, perhaps using expander controls. For slow running procedures this page should also indicate this with a warning. ";

        public DefaultConfirmation()
        {
            this.InitializeComponent();
        }
        #region Private Members


        #region Private Members
        /// <summary>
        /// Initial key text; setting KeyText replaces it and raises PropertyChanged.
        /// </summary>
        string m_keyText = "Confirmation";
        #endregion
        #endregion

        public string KeyText
        {
            get { return m_keyText; }
            set
            {
                if (m_keyText != value)
                {
                    m_keyText = value;
                    this.OnPropertyChanged("KeyText");
                }
            }
        }

        public bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// Empty because IsValid never returns false.
        /// </summary>
        public string ValidationErrorText
        {
            get { return ""; }
        }
    }
}
