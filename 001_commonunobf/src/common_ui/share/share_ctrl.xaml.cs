using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using common.folders;

namespace common_ui.share
{
	/// <summary>
	/// The body of the share windows: the pictures copied into a share folder, a message, and Post,
	/// which hands them to the service (at most max_pics of them).
	/// </summary>
	public partial class share_ctrl : UserControl
	{
		private List<string> files_ = new List<string>();

		public share_ctrl()
		{
			InitializeComponent();
		}

		public Func<string, IReadOnlyList<string>, bool> post { get; set; }
		public int max_pics { get; set; } = int.MaxValue;
		public string service_name { get; set; } = "";

		/// <summary>
		/// Shows the pictures now in the folder.
		/// </summary>
		public void load( string dir )
		{
			files_ = Directory.EnumerateFiles( dir )
				.Where( picture_folder_node.is_picture )
				.OrderBy( f => f )
				.Take( max_pics )
				.ToList();
			pics.ItemsSource = files_.Select( thumbnail ).Where( t => t != null ).ToList();
			post_button.IsEnabled = files_.Count > 0;
			status.Text = files_.Count > 0 ? "" : "No photos to post";
		}

		// read whole, so the file is not held open (the next share empties the folder)
		private static BitmapImage thumbnail( string file )
		{
			try
			{
				var b = new BitmapImage();
				b.BeginInit();
				b.CacheOption = BitmapCacheOption.OnLoad;
				b.DecodePixelWidth = 100;
				b.UriSource = new Uri( file );
				b.EndInit();
				return b;
			}
			catch
			{
				return null;
			}
		}

		private void post_click( object sender, RoutedEventArgs e )
		{
			var text = message.Text;
			var files = files_;
			post_button.IsEnabled = false;
			status.Text = "Posting...";
			Task.Run( () =>
			{
				var ok = post( text, files );
				Dispatcher.BeginInvoke( (Action)( () =>
				{
					status.Text = ok ? "Posted to " + service_name : "Could not post to " + service_name;
					post_button.IsEnabled = true;
				} ) );
			} );
		}
	}
}
