/*
 * Code-behind for the called-party-numbers view that makes the view model load its settings when
 * the control is loaded. It subscribes to no messages, so unloading has nothing to undo.
 */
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
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
    {
    /// <summary>
    /// Interaktionslogik für PresenceCalledPartyNumbers.xaml
    /// </summary>
    public partial class PresenceCalledPartyNumbers : System.Windows.Controls.UserControl
        {

        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        public PresenceCalledPartyNumbers()
            {
            InitializeComponent();
            }

        /// <summary>
        /// The type check guards the call: with no DataContext, or one of another type, loading
        /// skips LoadSettings instead of failing on a null cast.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
            {
            if (this.DataContext is ViewModel.PresenceCalledPartyNumbers)
                (DataContext as ViewModel.PresenceCalledPartyNumbers).LoadSettings();
            }

        /// <summary>
        /// Left empty because UserControl_Loaded registers nothing that must be undone.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
            {
            }
        }
}
