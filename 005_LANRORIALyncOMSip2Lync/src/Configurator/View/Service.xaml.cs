/*
 * Routes the ribbon's five service buttons to the ViewModel.Service data context. While the
 * control is loaded, each message type is registered to a handler that calls the matching install,
 * uninstall, start, stop or restart method, and the view model's query thread runs. Unloading
 * stops that thread and removes all five registrations, so the Loaded and Unloaded handlers must
 * stay paired.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for ucService.xaml
	/// </summary>
	public partial class Service : UserControl
	{
		public Service()
		{
			InitializeComponent();
		}


		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Each registration pairs one message type with one handler; a message arriving while
			// the control is unloaded reaches none of them.
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.ServiceInstallClicked, InstallService);
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.ServiceRestartClicked, RestartService);
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.ServiceStartClicked, StartService);
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.ServiceStopClicked, StopService);
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.ServiceUninstallClicked, UninstallService);
			(this.DataContext as ViewModel.Service).StartServiceQueryThread();
		}


		/// <summary>
		/// The query thread started in Loaded is stopped first, and then each handler is
		/// unregistered by the same method it was registered with.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			(this.DataContext as ViewModel.Service).StopServiceQueryThread();
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, InstallService);
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, RestartService);
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, StartService);
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, StopService);
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, UninstallService);
		}
		
		/// <summary>
		/// The message string is not used; each handler forwards to a view model method that takes
		/// no arguments.
		/// </summary>
		private void InstallService(String sService)
		{
			(this.DataContext as ViewModel.Service).InstallService();
		}
		
		private void UninstallService(String sService)
		{
			(this.DataContext as ViewModel.Service).UninstallService();
		}
		
		private void StartService(String sService)
		{
			(this.DataContext as ViewModel.Service).StartService();
		}
		
		private void StopService(String sService)
		{
			(this.DataContext as ViewModel.Service).StopService();
		}
		
		private void RestartService(String sService)
		{
			(this.DataContext as ViewModel.Service).RestartService();
		}
	}
}
