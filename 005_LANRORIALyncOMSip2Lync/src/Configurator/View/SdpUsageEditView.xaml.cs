using System.Windows;
using SDPUsageSetting = LANRORIA.Lync.OMSip2Lync.Helpers.Settings.SDPUsageSetting;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    /// <summary>
    /// Interaktionslogik für SdpUsageEditView.xaml: edits one SDP usage rule (user agent and the
    /// index of the SDP to use) on a copy, so Cancel leaves the given rule as it was.
    /// </summary>
    public partial class SdpUsageEditView : Window
    {
        public SdpUsageEditView(SDPUsageSetting setting)
        {
            SdpUsage = new SDPUsageSetting();
            if (setting != null)
            {
                SdpUsage.UserAgent = setting.UserAgent;
                SdpUsage.SDPIndex = setting.SDPIndex;
            }
            InitializeComponent();
            DataContext = SdpUsage;
        }

        /// <summary>
        /// The edited rule; the caller takes it when ShowDialog returns true.
        /// </summary>
        public SDPUsageSetting SdpUsage { get; private set; }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
