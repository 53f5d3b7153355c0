/*
 * A single window that posts to Facebook. The constructor sets up its share control with the
 * service name and facebook_client.post, and on_files_copied_to_dir reloads the control from
 * picture_dirs.inst.facebook_dir.
 */
using System.ComponentModel;
using System.Windows;
using common.picture_draw;
using share_services;

namespace common_ui.share.facebook
{
	/// <summary>
	/// Posts the pictures copied into picture_dirs.facebook_dir. One instance; closing hides it.
	/// </summary>
	public partial class facebook_window : Window
	{
		private static facebook_window inst_;

		public static facebook_window inst => inst_ ?? ( inst_ = new facebook_window() );

		private facebook_window()
		{
			InitializeComponent();
			share.service_name = "Facebook";
			share.post = facebook_client.post;
		}

		public void on_files_copied_to_dir()
		{
			share.load( picture_dirs.inst.facebook_dir );
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			// Close is cancelled and the window hidden, because inst never makes a second window.
			e.Cancel = true;
			Hide();
		}
	}
}
