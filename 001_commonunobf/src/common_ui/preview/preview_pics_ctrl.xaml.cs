using System;
using System.Windows;
using System.Windows.Controls;

namespace common_ui.preview
{
	/// <summary>
	/// Preview of pictures; says so while the background resizing of pictures still runs
	/// (is_still_caching is app-wide, so it is static and every instance follows it).
	/// </summary>
	public partial class preview_pics_ctrl : UserControl
	{
		private static bool is_still_caching_;
		private static event Action still_caching_changed;

		public preview_pics_ctrl()
		{
			InitializeComponent();
			Action update = () => caching_msg.Visibility = is_still_caching_ ? Visibility.Visible : Visibility.Collapsed;
			Loaded += ( s, e ) =>
			{
				still_caching_changed += update;
				update();
			};
			Unloaded += ( s, e ) => still_caching_changed -= update;
		}

		public static bool is_still_caching
		{
			set
			{
				if( value == is_still_caching_ )
					return;
				is_still_caching_ = value;
				still_caching_changed?.Invoke();
			}
		}
	}
}
