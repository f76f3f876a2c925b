/*
 * When shown, asks a ViewModel.GlobalUserSettings data context to load its settings; unloading
 * does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for ucGlobalUserSettings.xaml
	/// </summary>
	public partial class GlobalUserSettings : UserControl
	{
		public GlobalUserSettings()
		{
			this.InitializeComponent();
		}
		
		#region Events

		

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			
			// The type test means a missing data context, or one of another type, skips loading
			// instead of throwing.
			if (this.DataContext is ViewModel.GlobalUserSettings)
			{
				(this.DataContext as ViewModel.GlobalUserSettings).LoadSettings();
				
			}
			
			
			
		}
		
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			
			
			
		}
		
		#endregion

	}
}
