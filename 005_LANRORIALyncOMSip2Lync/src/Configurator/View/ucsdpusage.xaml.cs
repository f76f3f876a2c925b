/*
 * Connects the SDP usage list view to its view model and to the ribbon. On load it subscribes
 * three handlers to the add, edit and remove ribbon messages and fills the list; on unload it
 * removes the same three. Edits and single deletes act on the entry the view model reports through
 * GetSelectedUseSdp, while multi-select deletes read user agents straight from
 * lvwSdpUsage.SelectedItems. Every handler casts DataContext to ViewModel.SdpUsage, so that must
 * be the bound type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
    {
    /// <summary>
    /// Interaktionslogik für ucsdpusage.xaml
    /// </summary>
    public partial class SdpUsage : System.Windows.Controls.UserControl
        {

        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        public SdpUsage()
            {
            InitializeComponent();
            }

        /// <summary>
        /// These registrations pair with the Unregister calls in UserControl_Unloaded, so each load
        /// adds the three handlers and each unload removes them.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
            {
            AppMessages.RibbonButtonClicked.Register(this, AppMessages.MessageType.SdpUsageAddClicked, AddSdpUsage);
            AppMessages.RibbonButtonClicked.Register(this, AppMessages.MessageType.SdpUsageEditClicked, EditSdpUsage);
            AppMessages.RibbonButtonClicked.Register(this, AppMessages.MessageType.SdpUsageRemoveClicked, RemoveSdpUsage);
            (DataContext as ViewModel.SdpUsage).FillList();
            }

        private void AddSdpUsage(string s)
            {
            (DataContext as ViewModel.SdpUsage).NewSdpUsage();
            }

        /// <summary>
        /// Deletes either all selected rows after one confirmation, or only the view model's
        /// current entry after its own confirmation. Example: three selected rows give a
        /// three-element array of user agents and up to three DeleteSdpUsage calls; one selected
        /// row takes the else branch.
        /// </summary>
        private void RemoveSdpUsage(string s)
            {
            var lstSel = lvwSdpUsage.SelectedItems;
            if (lstSel.Count > 1)
                {
                // The ids (user agents) are copied into an array before asking, so the deletes do
                // not read SelectedItems while entries are being removed.
                var lstUsages = new string[lstSel.Count];
                for (int i=0; i< lstUsages.Length; i++)
                    {
                    // Each selected item must be an SDPUsageSetting; the direct cast throws
                    // InvalidCastException otherwise.
                    LANRORIA.Lync.OMSip2Lync.Helpers.Settings.SDPUsageSetting h = (LANRORIA.Lync.OMSip2Lync.Helpers.Settings.SDPUsageSetting)lstSel[i];
                    lstUsages[i] = h.UserAgent;
                    }
                if (Xceed.Wpf.Toolkit.MessageBox.Show("Do you really want to delete all selected settings?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, (System.Windows.Style)FindResource("QuestionMessageBox")) == MessageBoxResult.Yes)
                    {
                    for (int i=0; i < lstUsages.Length; i++)
                        {
                        // Entries with a null or blank user agent are skipped, so no delete is
                        // issued for them.
                        if (!String.IsNullOrWhiteSpace(lstUsages[i]))
                            (DataContext as ViewModel.SdpUsage).DeleteSdpUsage(lstUsages[i]);
                        }
                    }
                }
            else
                {
                // With zero or one row selected, the view model decides what is selected; an empty
                // or blank result means no question is shown and nothing is deleted.
                string sSdpUsage = (DataContext as ViewModel.SdpUsage).GetSelectedUseSdp();
                if (!String.IsNullOrWhiteSpace(sSdpUsage))
                    {
                    if (Xceed.Wpf.Toolkit.MessageBox.Show("Do you really want to delete the selected setting?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, (System.Windows.Style)FindResource("QuestionMessageBox")) == MessageBoxResult.Yes)
                        {
                        (DataContext as ViewModel.SdpUsage).DeleteSdpUsage(sSdpUsage);
                        }
                    }
                }
            }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
            {
            AppMessages.RibbonButtonClicked.Unregister(this, AddSdpUsage);
            AppMessages.RibbonButtonClicked.Unregister(this, EditSdpUsage);
            AppMessages.RibbonButtonClicked.Unregister(this, RemoveSdpUsage);
            }

        /// <summary>
        /// Enter and F2 open the editor for the current entry, while Delete removes it at once,
        /// without the confirmation that the ribbon remove path asks for. Other keys, or no current
        /// entry, do nothing.
        /// </summary>
        private void lvwSdpUsage_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
            {
            if (DataContext != null)
                {
                string sCurSdpUse = (DataContext as ViewModel.SdpUsage).GetSelectedUseSdp();
                if (!String.IsNullOrWhiteSpace(sCurSdpUse))
                    {
                    switch (e.Key)
                        {
                        case Key.Return:
                        case Key.F2:
                            (DataContext as ViewModel.SdpUsage).EditSdpUsage(sCurSdpUse);
                            break;
                        case Key.Delete:
                            (DataContext as ViewModel.SdpUsage).DeleteSdpUsage(sCurSdpUse);
                            break;
                        }
                    }
                }
            }

        private void lvwSdpUsage_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            {
            if (DataContext != null)
                {
                string sCurSdpUse = (DataContext as ViewModel.SdpUsage).GetSelectedUseSdp();
                if (!String.IsNullOrWhiteSpace(sCurSdpUse))
                    {
                    (DataContext as ViewModel.SdpUsage).EditSdpUsage(sCurSdpUse);
                    }
                }
            }

        /// <summary>
        /// Handles the ribbon edit message; the payload is ignored and the same selected-entry
        /// lookup as the double-click path decides what is edited.
        /// </summary>
        private void EditSdpUsage(string sPar)
            {
            if (DataContext != null)
                {
                string sCurSdpUse = (DataContext as ViewModel.SdpUsage).GetSelectedUseSdp();
                if (!String.IsNullOrWhiteSpace(sCurSdpUse))
                    {
                    (DataContext as ViewModel.SdpUsage).EditSdpUsage(sCurSdpUse);
                    }
                }
            }
        }
    }
