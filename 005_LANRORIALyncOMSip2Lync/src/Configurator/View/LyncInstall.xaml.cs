/*
 * Shows the Lync install check. On load it subscribes to the ribbon's check-install message and
 * refreshes its ViewModel.LyncInstall, then refreshes again on each such message until unload
 * unsubscribes; hyperlinks open their target URI through Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for ucLyncInstall.xaml
	/// </summary>
	public partial class LyncInstall : UserControl
	{
		public LyncInstall()
		{
			this.InitializeComponent();
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// Unregistering on unload stops the messenger from calling RefreshState on a control
			// that is no longer shown.
			SharedResources.AppMessages.RibbonButtonClicked.Unregister(this, RefreshState);
		}
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			SharedResources.AppMessages.RibbonButtonClicked.Register(this, SharedResources.AppMessages.MessageType.LyncPrepareCheckInstallClicked, RefreshState);
			(this.DataContext as ViewModel.LyncInstall).Refresh(true);
		}
		
		/// <summary>
		/// The message string is ignored; every message triggers the same forced refresh.
		/// </summary>
		private void RefreshState(String s)
		{
			(this.DataContext as ViewModel.LyncInstall).Refresh(true);
		}
		
		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start((sender as Hyperlink).NavigateUri.AbsoluteUri);
		}
	}
}
