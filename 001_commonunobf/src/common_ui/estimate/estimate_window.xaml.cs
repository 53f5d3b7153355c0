using System.ComponentModel;
using System.Windows;
using common.ui.estimate;

namespace common_ui.estimate
{
	/// <summary>
	/// Shows the progress of the background work; its DataContext is estimate_view_model.inst.
	/// One instance for the app's life, so closing only hides it.
	/// </summary>
	public partial class estimate_window : Window
	{
		private static estimate_window inst_;

		public static estimate_window inst => inst_ ?? ( inst_ = new estimate_window() );

		private estimate_window()
		{
			InitializeComponent();
			DataContext = estimate_view_model.inst;
		}

		public estimate_view_model model()
		{
			return estimate_view_model.inst;
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			e.Cancel = true;
			Hide();
		}
	}
}
