using System;
using System.Windows;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for LyncRemoval.xaml
	/// </summary>
	public partial class LyncRemoval : UserControl
	{
		public LyncRemoval()
		{
			this.InitializeComponent();
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, RefreshState);
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Repeats the check whenever the check-removal ribbon button is clicked while this
			// page is shown. Unloaded removes the registration.
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.LyncPrepareCheckRemovalClicked, RefreshState);
			(this.DataContext as ViewModel.LyncRemoval).Refresh(true);
		}

		private void RefreshState(String s)
		{
			(this.DataContext as ViewModel.LyncRemoval).Refresh(true);
		}
	}
}
