using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using brinorix.picture;

// the settings view models are internal; tests drive them
[assembly: InternalsVisibleTo( "tests" )]

namespace brinorix.settings
{
	// Modal settings editor; closing it (OK or the window's close button) saves the general page. The
	// toolbar hands the saved settings on to the positioner once the dialog is closed.
	public partial class settings_window : Window
	{
		public settings_window( picture_list_positioner positioner )
		{
			InitializeComponent();
			Owner = Application.Current.MainWindow;
		}

		private void ok_click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void on_closing( object sender, CancelEventArgs e )
		{
			page.save();
		}
	}
}
