using System.Windows;
using GalaSoft.MvvmLight.Threading;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;

namespace LANRORIA.Lync.OMSip2Lync.Configurator
{
	/// <summary>
	/// Interaction logic for App.xaml: the program's entry point and its application-wide
	/// resources (SharedResources/Styles.xaml).
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Shows the one shell ViewHolder keeps (no StartupUri, which would build a second
		/// MainWindow).
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			// LogsConfig and LogsService hand each new log line to the UI thread through
			// DispatcherHelper.UIDispatcher.
			DispatcherHelper.Initialize();
			ViewHolder.StaticMainView.Show();
		}

		/// <summary>
		/// Frees the PowerShell runspaces and the log (MainViewModel.Cleanup).
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			(ViewHolder.StaticMainView.DataContext as ViewModel.MainViewModel).Cleanup();
			base.OnExit(e);
		}
	}
}
