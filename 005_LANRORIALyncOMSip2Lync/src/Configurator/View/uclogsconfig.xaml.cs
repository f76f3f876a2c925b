using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fluent;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
    {
        /// <summary>
        /// OMS Sip2Lync Configurator:  Logs Configuration User Control
        /// </summary>
    public partial class LogsConfig : System.Windows.Controls.UserControl
        {

        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        public LogsConfig()
            {
            InitializeComponent();
            }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
            {
            // The configurator log button (ConfigLogsClicked) refreshes this view while it is
            // loaded. The view is refreshed once immediately as well.
            AppMessages.RibbonButtonClicked.Register(this, AppMessages.MessageType.ConfigLogsClicked, RefreshState);
            (DataContext as ViewModel.LogsConfig).Refresh(null);
            }

        /// <summary>
        /// The message text is ignored. Refresh always receives null.
        /// </summary>
        private void RefreshState(string s)
            {
            (DataContext as ViewModel.LogsConfig).Refresh(null);
            }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
            {
            // Unregistering stops the messenger from calling RefreshState on a control that has
            // left the visual tree.
            AppMessages.RibbonButtonClicked.Unregister(this, RefreshState);
            }
        }
}
