/*
 * Code-behind for a placeholder procedure page that loads its XAML, reports the fixed key text
 * "Configuration 1", always counts as valid and has no error text.
 */
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    /// <summary>
    /// Interaction logic for DefaultConfiguration1.xaml
    /// </summary>
    public partial class DefaultConfiguration1 : UserControl, IProcedureComponent
    { 
        public DefaultConfiguration1()
        {
            this.InitializeComponent();
        }

        public string KeyText
        {
            get { return "Configuration 1"; }    
        }


        /// <summary>
        /// Always true, so ValidationErrorText never needs to carry a message.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        public string ValidationErrorText
        {
            get { return ""; }
        }
    }
}
