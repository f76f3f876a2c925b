using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;

namespace LANRORIA.Lync.OMSip2Lync.Configurator
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml: the configurator's shell (ViewHolder.StaticMainView).
	/// Shows the page MainViewModel asks for with ChangeMainScreenMessage, each with its view model.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			AppMessages.ChangeMainScreenMessage.Register(this, ShowView);
			ShowView(AppMessages.ViewTypes.UsersListView);
		}

		private void ShowView(string sView)
		{
			FrameworkElement view;
			switch (sView)
			{
				case AppMessages.ViewTypes.UsersListView:
					view = WithModel<ViewModel.UsersList>(ViewHolder.StaticUsersView);
					break;
				case AppMessages.ViewTypes.UsersSettingsView:
					view = WithModel<ViewModel.GlobalUserSettings>(ViewHolder.StaticGlobalUserSettingsView);
					break;
				case AppMessages.ViewTypes.ServiceView:
					view = WithModel<ViewModel.Service>(ViewHolder.StaticServiceView);
					break;
				case AppMessages.ViewTypes.ServiceSettingsView:
					view = WithModel<ViewModel.GlobalServiceSettings>(ViewHolder.StaticGlobalServiceSettingsView);
					break;
				case AppMessages.ViewTypes.PresenceCalledPartyNumbersView:
					view = WithModel<ViewModel.PresenceCalledPartyNumbers>(ViewHolder.StaticPresenceCalledPartyNumbersView);
					break;
				case AppMessages.ViewTypes.ServiceLogsView:
					view = WithModel<ViewModel.LogsService>(ViewHolder.StaticLogsServiceView);
					break;
				case AppMessages.ViewTypes.ConfigLogsView:
					view = WithModel<ViewModel.LogsConfig>(ViewHolder.StaticLogsConfigView);
					break;
				case AppMessages.ViewTypes.SdpUsageView:
					view = WithModel<ViewModel.SdpUsage>(ViewHolder.StaticSdpUsageView);
					break;
				case AppMessages.ViewTypes.LyncView:
				case AppMessages.ViewTypes.LyncInstallView:
					view = WithModel<ViewModel.LyncInstall>(ViewHolder.StaticLyncInstallationView);
					break;
				case AppMessages.ViewTypes.LyncProvView:
					view = WithModel<ViewModel.LyncProv>(ViewHolder.StaticLyncProvisioningView);
					break;
				case AppMessages.ViewTypes.LyncRemovalView:
					view = WithModel<ViewModel.LyncRemoval>(ViewHolder.StaticLyncRemovalView);
					break;
				case AppMessages.ViewTypes.AboutView:
					view = ViewHolder.AboutView;
					break;
				default:
					return;
			}

			mainContent.Content = view;
			(DataContext as ViewModel.MainViewModel).currentView = sView;

			// A page registers for its ribbon messages on Loaded, which WPF raises when it next
			// renders. Let that happen now: MainViewModel sends the button's message right after
			// this one.
			if (IsLoaded)
				Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Gives a page its view model once; ViewHolder keeps the page and so its view model.
		/// </summary>
		private static FrameworkElement WithModel<T>(FrameworkElement view) where T : new()
		{
			if (!(view.DataContext is T))
				view.DataContext = new T();
			return view;
		}

		/// <summary>
		/// Enter filters the users list by URI (a regular expression; empty shows all).
		/// </summary>
		private void txtFilterUri_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				(DataContext as ViewModel.MainViewModel).SwitchViewCommand.Execute(AppMessages.ViewTypes.UsersListView);
				AppMessages.RibbonButtonClicked.Send(txtFilterUri.Text, AppMessages.MessageType.UserFilterUri);
			}
		}
	}
}
