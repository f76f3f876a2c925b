using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for RequestAppPoolCertificate.xaml: the page of ViewModel.RequestAppPoolCertificate.
	/// </summary>
	public partial class RequestAppPoolCertificate : UserControl
	{
		public RequestAppPoolCertificate()
		{
			this.InitializeComponent();
		}
	}
}
