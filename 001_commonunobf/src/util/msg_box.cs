using System.Windows;

namespace common.util
{
	// Modal message boxes (WPF's MessageBox). WPF types stay inside the method bodies.
	public static class msg_box
	{
		// how the box looks
		public enum constants
		{
			delete_opacities,
			long_opacities,
		}

		public enum result
		{
			yes,
			no,
		}

		// the main window's title
		const string TITLE = "Phot-AWE";

		public static result show_yes_no( string text, constants look, result default_result )
		{
			var icon = look == constants.delete_opacities ? MessageBoxImage.Warning : MessageBoxImage.Information;
			var answer = MessageBox.Show( text, TITLE, MessageBoxButton.YesNo, icon,
				default_result == result.yes ? MessageBoxResult.Yes : MessageBoxResult.No );
			return answer == MessageBoxResult.Yes ? result.yes : result.no;
		}

		public static void show_ok( string text, constants look )
		{
			MessageBox.Show( text, TITLE, MessageBoxButton.OK, look == constants.delete_opacities ? MessageBoxImage.Warning : MessageBoxImage.Information );
		}
	}
}
