using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using common.picture_load;
using common.tags;
using common.util;

namespace common.picture
{
	// One picture of the list (a thumbnail cell) or the main picture (is_main_pic): the bindable state
	// of an ItemsControl item. The user's data (rating, pin, hidden, rotation...) lives in extra.
	// The loaded image is held as object, so the class loads without PresentationCore.
	public class picture_ctrl_item : INotifyPropertyChanged
	{
		// from this rating up a picture becomes a favourite when auto_album_worthy is on (4 of 5 stars)
		public const int AUTO_FAVORITE_RATING = 8;
		const int SNACKBAR_MS = 4000;

		private static bool is_full_screen_;
		public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
		// every item knows the app is full-screen (bindable as a static property)
		public static bool is_full_screen
		{
			get => is_full_screen_;
			set
			{
				if( is_full_screen_ == value ) return;
				is_full_screen_ = value;
				StaticPropertyChanged?.Invoke( null, new PropertyChangedEventArgs( nameof(is_full_screen) ) );
			}
		}

		private extra_info extra_;
		// null for the empty reusable items
		public extra_info extra
		{
			get => extra_;
			set
			{
				if( extra_ == value ) return;
				extra_ = value;
				angle_ = value?.safe_angle ?? 0;
				image_ = null;
				// everything shown depends on the picture
				on_property_changed( "" );
			}
		}

		private bool is_main_pic_;
		public bool is_main_pic { get => is_main_pic_; set => set( ref is_main_pic_, value ); }
		private bool show_favorite_ = true;
		public bool show_favorite { get => show_favorite_; set => set( ref show_favorite_, value ); }
		private bool show_pin_ = true;
		public bool show_pin { get => show_pin_; set => set( ref show_pin_, value ); }
		private bool is_selected_;
		public bool is_selected { get => is_selected_; set => set( ref is_selected_, value ); }
		private bool is_multi_selected_;
		public bool is_multi_selected { get => is_multi_selected_; set => set( ref is_multi_selected_, value ); }
		private bool is_rating_visible_ = true;
		public bool is_rating_visible { get => is_rating_visible_; set => set( ref is_rating_visible_, value ); }
		private bool use_original_;
		// while zoomed, show the original picture instead of the effect-processed one
		public bool use_original { get => use_original_; set => set( ref use_original_, value ); }
		private bool is_visible_;
		// laid out on the current page; hidden items are reused for other pictures
		public bool is_visible { get => is_visible_; set => set( ref is_visible_, value ); }
		private bool scale_fant_;
		public bool scale_fant { get => scale_fant_; set => set( ref scale_fant_, value ); }
		private bool is_doing_slideshow_;
		public bool is_doing_slideshow { get => is_doing_slideshow_; set => set( ref is_doing_slideshow_, value ); }
		private bool show_index_;
		// the index number is shown instead of the image while the scrollbar is dragged
		public bool show_index { get => show_index_; set => set( ref show_index_, value ); }
		private string x_of_y_ = "";
		public string x_of_y { get => x_of_y_; set => set( ref x_of_y_, value ); }
		private string auto_tags_string_ = "";
		public string auto_tags_string { get => auto_tags_string_; set => set( ref auto_tags_string_, value ); }
		private string myown_tags_string_ = "";
		public string myown_tags_string { get => myown_tags_string_; set => set( ref myown_tags_string_, value ); }
		private string short_grouping_text_ = "";
		public string short_grouping_text { get => short_grouping_text_; set => set( ref short_grouping_text_, value ); }
		private string long_grouping_text_ = "";
		public string long_grouping_text { get => long_grouping_text_; set => set( ref long_grouping_text_, value ); }
		// the main picture asks for its full-size image no sooner than this (MinValue = now)
		public DateTime can_ask_realsize { get; set; } = DateTime.MinValue;

		private int one_based_index_;
		// position in the sorted list
		public int one_based_index
		{
			get => one_based_index_;
			set { if( set( ref one_based_index_, value ) ) on_property_changed( nameof(zero_based_index) ); }
		}
		public int zero_based_index => one_based_index_ - 1;

		private bool is_deleted_outside_photawe_;
		// the file vanished from the disk
		public bool is_deleted_outside_photawe
		{
			get => is_deleted_outside_photawe_;
			set { if( set( ref is_deleted_outside_photawe_, value ) ) on_property_changed( nameof(is_deleted) ); }
		}
		private bool is_deleted_from_photawe_;
		// deleted by the user in the app (undo brings it back)
		public bool is_deleted_from_photawe
		{
			get => is_deleted_from_photawe_;
			set { if( set( ref is_deleted_from_photawe_, value ) ) on_property_changed( nameof(is_deleted) ); }
		}
		public bool is_deleted => is_deleted_outside_photawe_ || is_deleted_from_photawe_;

		private double x_, y_, width_, height_;
		public double x { get => x_; set { if( set( ref x_, value ) ) on_property_changed( nameof(rect) ); } }
		public double y { get => y_; set { if( set( ref y_, value ) ) on_property_changed( nameof(rect) ); } }
		// < 1 = not laid out
		public double width { get => width_; set { if( set( ref width_, value ) ) on_property_changed( nameof(rect) ); } }
		public double height { get => height_; set { if( set( ref height_, value ) ) on_property_changed( nameof(rect) ); } }
		public Rect rect => new Rect( x_, y_, Math.Max( 0, width_ ), Math.Max( 0, height_ ) );

		// the user's data, kept in extra (empty items have none)
		public bool is_hidden
		{
			get => extra_?.is_hidden ?? false;
			set { if( extra_ == null || extra_.is_hidden == value ) return; extra_.is_hidden = value; on_property_changed(); }
		}
		public bool is_pinned
		{
			get => extra_?.is_pinned ?? false;
			set { if( extra_ == null || extra_.is_pinned == value ) return; extra_.is_pinned = value; on_property_changed(); }
		}
		public bool is_favorite
		{
			get => extra_?.is_favorite ?? false;
			set { if( extra_ == null || extra_.is_favorite == value ) return; extra_.is_favorite = value; on_property_changed(); }
		}
		public int rating => extra_?.rating ?? 0;

		// a thumbnail of the picture (the export strip's): its small copy once made, else the picture
		public string thumb_max_width_height_240 => extra_ == null ? null : process.all_processes_dispatcher.small_or_full_pic_file( extra_.full_name );

		public void set_rating_and_favorite( int rating, bool auto_favorite )
		{
			if( extra_ == null ) return;
			extra_.rating = rating;
			on_property_changed( nameof(rating) );
			if( auto_favorite )
				is_favorite = rating >= AUTO_FAVORITE_RATING;
		}

		private int angle_;
		// display rotation 0/90/180/270; kept in extra, so every item showing the same file gets it
		public int angle
		{
			get => angle_;
			set
			{
				if( angle_ == value ) return;
				angle_ = value;
				if( extra_ != null ) extra_.angle = value;
				on_property_changed();
			}
		}

		private object image_;
		// null = not loaded yet
		public ImageSource image_source
		{
			get => image_ as ImageSource;
			set { if( image_ == value ) return; image_ = value; on_property_changed(); }
		}

		private auto_tags auto_tags_;
		// recognised tags; null = not looked up
		public auto_tags auto_tags
		{
			get => auto_tags_;
			set
			{
				if( auto_tags_ == value ) return;
				auto_tags_ = value;
				on_property_changed();
				if( value != null )
					auto_tags_string = value.ToString();
			}
		}

		private IReadOnlyList<Tuple<string, string>> grouping_texts_;
		// grouping levels of the picture that starts a group: Item1 = level key, Item2 = caption
		public IReadOnlyList<Tuple<string, string>> grouping_texts
		{
			get => grouping_texts_;
			set
			{
				if( grouping_texts_ == value ) return;
				grouping_texts_ = value;
				on_property_changed();
				on_property_changed( nameof(has_grouping) );
			}
		}
		public bool has_grouping => grouping_texts_ != null && grouping_texts_.Count > 0;

		public string full_grouping_text()
		{
			return has_grouping ? string.Join( ", ", grouping_texts_.Select( g => g.Item2 ) ) : "";
		}

		private string snackbar_msg_ = "";
		public string snackbar_msg { get => snackbar_msg_; private set => set( ref snackbar_msg_, value ); }
		private int snackbar_count_;
		private bool force_snackbar_forever_;
		// keep the message until this is cleared (while indexing)
		public bool force_snackbar_forever
		{
			get => force_snackbar_forever_;
			set
			{
				if( !set( ref force_snackbar_forever_, value ) ) return;
				if( !value )
					snackbar_msg = "";
			}
		}

		public void show_snackbar_msg( string msg )
		{
			snackbar_msg = msg;
			var shown = ++snackbar_count_;
			common_util.postpone( () =>
			{
				if( shown == snackbar_count_ && !force_snackbar_forever_ )
					snackbar_msg = "";
			}, SNACKBAR_MS );
		}

		public void load_picture()
		{
			if( extra_ != null && image_ == null )
				picture_loader.inst.load( this );
		}

		// after moving into a reused slot: re-raises the layout state, so the slot's container and its
		// animations take this item's place and visibility
		public void update_storyboards()
		{
			on_property_changed( nameof(is_visible) );
			on_property_changed( nameof(rect) );
		}

		// full-size images, in this order of priority (nulls are skipped)
		public static void preload_in_order( List<picture_ctrl_item> pics )
		{
			picture_loader.inst.preload_in_order( pics.Where( p => p?.extra != null ).ToList() );
		}

		// thumbnails of the pages around the current one
		public static void preload_small_pics( List<picture_ctrl_item> pics )
		{
			picture_loader.inst.preload_small_pics( pics.Where( p => p?.extra != null && p.image_ == null ).ToList() );
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		private bool set<T>( ref T field, T value, [CallerMemberName] string property_name = null )
		{
			if( EqualityComparer<T>.Default.Equals( field, value ) ) return false;
			field = value;
			on_property_changed( property_name );
			return true;
		}
	}
}
