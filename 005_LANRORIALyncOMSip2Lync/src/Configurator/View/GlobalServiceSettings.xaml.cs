/*
 * Code-behind for the global service settings view; when the control loads, it asks its view model
 * to load the settings.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für GlobalServiceSettings.xaml
	/// </summary>
	public partial class GlobalServiceSettings : UserControl
	{
		public GlobalServiceSettings()
		{
			this.InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The type test skips loading when DataContext is null or of another type.
			if (DataContext is ViewModel.GlobalServiceSettings)
			{
				(DataContext as ViewModel.GlobalServiceSettings).LoadSettings();
			}
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
