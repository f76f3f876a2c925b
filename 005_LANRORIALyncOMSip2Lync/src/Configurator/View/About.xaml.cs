using System.Reflection;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for About.xaml: program name and version.
	/// </summary>
	public partial class About : UserControl
	{
		public About()
		{
			this.InitializeComponent();
			txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
		}
	}
}
