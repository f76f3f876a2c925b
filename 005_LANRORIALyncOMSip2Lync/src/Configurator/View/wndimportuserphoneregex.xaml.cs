/*
 * Dialog for entering a regular expression and a replacement pattern. The two buttons set
 * DialogResult to true or false and close the window. The two hyperlinks fill sample values into
 * the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Fluent;
using LANRORIA.Lync.OMSip2Lync.Configurator;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
    {
    /// <summary>
    /// Interaction logic for ImportUserPhoneRegex.xaml
    /// </summary>
    public partial class ImportUserPhoneRegex : Window
        {

        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        public ImportUserPhoneRegex()
            {
            InitializeComponent();
            }

        private void Button_Click(object sender, RoutedEventArgs e)
            {
            // For a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return that value; Close follows as well.
            this.DialogResult = true;
            this.Close();
            }

        private void Button_Click_1(object sender, RoutedEventArgs e)
            {
            this.DialogResult = false;
            this.Close();
            }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
            {
            // The sample pattern captures everything after "ext=", so for "tel 100 ext=25" group 1
            // is "25".
            if (this.DataContext != null)
                (this.DataContext as ViewModel.ImportUserPhoneRegex).RegExprDisplay = ".*ext=(.*)";
            }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
            {
            if (this.DataContext != null)
                (DataContext as ViewModel.ImportUserPhoneRegex).RegExprReplaceDisplay = @"\1";
            }
        }
    }
