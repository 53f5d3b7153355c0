using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace common_ui.about
{
	/// <summary>
	/// About box with the release notes. Shown again and again, so closing only hides it.
	/// </summary>
	public partial class about_window : Window
	{
		private readonly about_view_model model_ = new about_view_model();

		public about_window()
		{
			InitializeComponent();
			DataContext = model_;
		}

		public about_view_model model()
		{
			return model_;
		}

		public void load_release_notes_async()
		{
			Task.Run( () => model_.load_release_notes() );
		}

		private void install_click( object sender, RoutedEventArgs e )
		{
			// the installer replaces the running app
			if( model_.install_new_version() )
				Application.Current.Shutdown();
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			e.Cancel = true;
			Hide();
		}
	}
}
