using System.ComponentModel;
using System.Windows;
using common.picture_draw;
using share_services;

namespace common_ui.share.twitter
{
	/// <summary>
	/// Posts the pictures copied into picture_dirs.twitter_dir (a tweet holds at most four). One
	/// instance; closing hides it.
	/// </summary>
	public partial class twitter_window : Window
	{
		private const int MAX_PICS_PER_TWEET = 4;
		private const int MAX_TWEET_LENGTH = 280;
		private static twitter_window inst_;

		public static twitter_window inst => inst_ ?? ( inst_ = new twitter_window() );

		private twitter_window()
		{
			InitializeComponent();
			share.service_name = "Twitter";
			share.max_pics = MAX_PICS_PER_TWEET;
			share.message.MaxLength = MAX_TWEET_LENGTH;
			share.post = twitter_client.post;
		}

		public void on_files_copied_to_dir()
		{
			share.load( picture_dirs.inst.twitter_dir );
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			e.Cancel = true;
			Hide();
		}
	}
}
