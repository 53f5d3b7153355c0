using System.Windows.Controls;

namespace brinorix.settings
{
	// The settings pages with their navigation list (settings_page.xaml).
	public partial class settings_page : UserControl
	{
		public settings_page()
		{
			InitializeComponent();
		}

		// writes the general page's values back into the settings
		public void save()
		{
			( (general_view_model)general.DataContext ).save();
		}
	}
}
