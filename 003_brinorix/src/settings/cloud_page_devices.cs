using System.Windows;
using common;

namespace brinorix.settings
{
	public partial class cloud_page
	{
		// opens the device's sync settings; apply writes the edited copy back into the device
		private void edit_device_click( object sender, RoutedEventArgs e )
		{
			var device = ( (FrameworkElement)sender ).DataContext as external_device_settings;
			new edit_sync_device( device ) { Owner = Window.GetWindow( this ) }.ShowDialog();
		}
	}
}
