using System.Windows;

namespace LANRORIA.Lync.OMSip2Lync.Configurator
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml: the configurator's shell (ViewHolder.StaticMainView).
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}
	}
}
