using System.Windows;

namespace LANRORIA.Lync.OMSip2Lync.Configurator
{
	/// <summary>
	/// Interaction logic for App.xaml: the program's entry point and its application-wide
	/// resources (SharedResources/Styles.xaml).
	/// </summary>
	public partial class App : Application
	{
	}
}
