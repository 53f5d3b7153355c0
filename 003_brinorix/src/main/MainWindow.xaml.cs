using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using brinorix.folders_and_albums;
using brinorix.picture;
using brinorix.tags;
using brinorix.toolbar;
using common.global_sett;
using common.picture;
using common.picture_draw;
using common.ui.estimate;
using common.util;
using common_unobf;
using log4net;

namespace brinorix.main
{
	/// <summary>
	/// The main window: creates the positioner on the picture Canvas and joins it to the toolbar, the
	/// folders pane, the picture/extra-info view models and the zoom view; routes keys and mouse to
	/// them, loads the saved folder tree, and saves state on close.
	/// </summary>
	public partial class MainWindow : Window
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		// the mutex a second copy holds for 5 s to wake this one (app.xaml.cs)
		private const string WAKE_UP_MUTEX = "Global\\photawe-WakeUp";
		private const int WAKE_UP_POLL_MS = 1000;
		// the positioner's background step: thumbnails, small copies, deleted and cut files, filter passes
		private const int RELOAD_TICK_MS = 100;
		private const int SLIDESHOW_TICK_MS = 100;
		// mouse near the centre (this share of the half width) pauses the slideshow
		private const double SLIDESHOW_DEAD_ZONE = 0.15;
		private const int SLIDESHOW_SLOWEST_MS = 6000;
		private const int SLIDESHOW_FASTEST_MS = 1000;

		private readonly main_view_model model_ = new main_view_model();
		private readonly picture_list_view_model list_model_ = new picture_list_view_model();
		private readonly picture_extra_info_view_model extra_model_ = new picture_extra_info_view_model();
		private readonly toolbar_view_model toolbar_model_;
		private readonly picture_list_positioner positioner_;
		private bool woken_;
		private bool exiting_;
		private DispatcherTimer slideshow_timer_;
		private int slideshow_ms_;
		private DateTime next_slide_ = DateTime.MaxValue;

		public MainWindow()
		{
			InitializeComponent();
			DataContext = model_;
			// the progress estimate changes on the search's worker threads; its handlers read this window's controls
			estimate_view_model.inst.dispatcher = Dispatcher;

			// the items control's panel is a Canvas: the positioner places the containers itself
			positioner_ = new picture_list_positioner( pics_ctrl );
			list_model_.set_positioner( positioner_ );
			extra_model_.set_positioner( positioner_ );
			positioner_.set_extra_model( extra_model_ );
			extra_model_.set_main_pic( positioner_.main_picture );
			pics_area.DataContext = list_model_;
			extra_info.DataContext = extra_model_;

			zoom.zoom_parent = pics_canvas_host;
			zoom.zoom_factor = sett.inst.zoom_factor_type;

			// the toolbar needs its view model before set_positioner
			toolbar_model_ = new toolbar_view_model();
			toolbar.DataContext = toolbar_model_;
			toolbar.set_positioner( positioner_ );
			toolbar.apply_view_settings();
			toolbar_model_.on_action = on_toolbar_action;
			toolbar_model_.PropertyChanged += on_toolbar_model_changed;

			// before any album can be selected
			folders_pane.set_positioner( positioner_ );

			positioner_.PropertyChanged += on_positioner_changed;
			positioner_.main_picture.PropertyChanged += on_main_picture_changed;
			extra_model_.PropertyChanged += on_extra_model_changed;
			model_.PropertyChanged += on_model_changed;
			sett.inst.PropertyChanged += on_sett_changed;
			update_left_pane();
			update_title();

			common_util.new_timer( WAKE_UP_POLL_MS, check_wake_up, this, "wake up" ).Start();
			common_util.new_timer( RELOAD_TICK_MS, list_model_.reload_images, this, "reload" );
			// once start-up is over; not on Loaded, which a window kept hidden (login start) never gets
			Dispatcher.BeginInvoke( new Action( load_folders ), DispatcherPriority.ApplicationIdle );
			Application.Current.SessionEnding += ( s, e ) => { exiting_ = true; Close(); };
		}

		private folders_view_model folders_model => folders_pane.folders.DataContext as folders_view_model;

		private static string folder_tree_file => picture_dirs.inst.local_dir + "folder_tree.json";

		private void load_folders()
		{
			// load_complete is set only by these two; a saved tree is restored, else this is a first run
			string saved = "";
			try
			{
				if( !sett.inst.first_time && File.Exists( folder_tree_file ) )
					saved = File.ReadAllText( folder_tree_file );
			}
			catch( Exception ex )
			{
				logger.Error( "can't read the folder tree: " + ex.Message );
			}

			if( saved != "" )
				folders_model.load_folder_nodes( saved, on_folders_loaded, Dispatcher );
			else
				folders_model.first_time( on_folders_loaded );
		}

		private void on_folders_loaded()
		{
			positioner_.on_load_complete( App.is_startup );
			model_.is_loading = false;
			positioner_.needs_keyboard_focus = true;
		}

		private void on_model_changed( object sender, PropertyChangedEventArgs e )
		{
			// App sets the flag on main_view_model; the toolbar reads its own copy
			if( e.PropertyName == nameof( main_view_model.can_install_update_now ) )
				toolbar_model_.can_install_update_now = model_.can_install_update_now;
		}

		private void on_sett_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case nameof( sett.zoom_factor_type ):
					zoom.zoom_factor = sett.inst.zoom_factor_type;
					break;
				case nameof( sett.left_pane ):
					update_left_pane();
					break;
			}
		}

		// the folders pane is the only left pane the window has
		private void update_left_pane()
		{
			var show = sett.inst.left_pane == left_pane_type.folders;
			folders_pane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			left_pane_column.Width = show ? new GridLength( 260 ) : new GridLength( 0 );
		}

		private void on_positioner_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case nameof( picture_list_positioner.needs_keyboard_focus ):
					if( positioner_.needs_keyboard_focus )
					{
						pics_ctrl.Focus();
						Keyboard.Focus( pics_ctrl );
						positioner_.has_keyboard_focus = true;
						positioner_.needs_keyboard_focus = false;
					}
					break;
				case nameof( picture_list_positioner.selection ):
				case nameof( picture_list_positioner.single_selection ):
					extra_model_.set_main_pic( positioner_.main_picture );
					break;
				case nameof( picture_list_positioner.title ):
					update_title();
					break;
				case nameof( picture_list_positioner.search_complete ):
					// the found folders are kept even if the app does not close cleanly
					save_folder_tree();
					break;
				case nameof( picture_list_positioner.view_in_photawe ):
					// the world map handed over pictures to show: the window comes back to the front
					common_util.bring_to_fg( this );
					break;
				case nameof( picture_list_positioner.is_full_screen ):
					on_full_screen_changed();
					break;
				case nameof( picture_list_positioner.is_zooming ):
					update_zoom( Mouse.GetPosition( pics_canvas_host ) );
					break;
			}
		}

		// the positioner's title (counts, selection) goes in the status line; the window title stays
		// fixed, as app.xaml.cs finds a running copy by it
		private void update_title()
		{
			status_text.Text = positioner_.title;
		}

		private void on_main_picture_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case "":
				case nameof( picture_ctrl_item.extra ):
				case nameof( picture_ctrl_item.is_visible ):
					extra_model_.set_main_pic( positioner_.main_picture );
					break;
				case nameof( picture_ctrl_item.image_source ):
					extra_model_.set_main_pic( positioner_.main_picture );
					zoom.update();
					break;
			}
		}

		// F2 starts editing the comments: the box gets the keyboard
		private void on_extra_model_changed( object sender, PropertyChangedEventArgs e )
		{
			if( e.PropertyName == nameof( picture_extra_info_view_model.is_editing_comments ) && extra_model_.is_editing_comments && !comments_box.IsKeyboardFocused )
				Keyboard.Focus( comments_box );
		}

		private void on_toolbar_model_changed( object sender, PropertyChangedEventArgs e )
		{
			if( e.PropertyName == nameof( toolbar_view_model.slideshow_started ) )
				start_slideshow();
		}

		// ----- keys and mouse

		private void on_key_down( object sender, KeyEventArgs e )
		{
			var action = positioner_.key_to_action_type( e.Key == Key.System ? e.SystemKey : e.Key );
			// while a text box has the keyboard, only the comment edit keys are ours; keys in the folder
			// tree are the tree's
			if( Keyboard.FocusedElement is TextBoxBase && action != picture_action_type.save_edit_comments && action != picture_action_type.cancel_edit_comments )
				return;
			if( folders_pane.IsKeyboardFocusWithin )
				return;
			if( !positioner_.is_action_allowed( action ) )
				return;
			e.Handled = true;
			if( !positioner_.try_animate( action ) )
				do_action( action );
		}

		/// <summary>
		/// The actions that need the view models or a window are handled here; the rest go to the
		/// positioner.
		/// </summary>
		private void do_action( picture_action_type action )
		{
			switch( action )
			{
				// the clipboard refuses an empty file list (the toolbar's buttons work with no pictures too)
				case picture_action_type.copy_selection:
					if( selected_pics().Count > 0 )
						list_model_.do_copy( selected_pics() );
					break;
				case picture_action_type.cut_selection:
					if( selected_pics().Count > 0 )
						list_model_.do_cut( selected_pics() );
					break;
				case picture_action_type.hide_selection:
					if( sett.inst.confirm_hide && !confirm( "Hide the selected photos?" ) )
						return;
					positioner_.hide_pics( selected_names() );
					list_model_.after_hide();
					break;
				case picture_action_type.delete_selection:
					if( sett.inst.confirm_del && !confirm( "Delete the selected photos?" ) )
						return;
					positioner_.delete_pics( selected_names() );
					list_model_.after_del();
					break;
				case picture_action_type.save_edit_comments:
					// the comments box pushes its text before the edit ends
					comments_box.GetBindingExpression( TextBox.TextProperty )?.UpdateSource();
					extra_model_.save_comments();
					extra_model_.is_editing_comments = false;
					break;
				case picture_action_type.cancel_edit_comments:
					// the box drops the typed text first, or losing focus would push it
					comments_box.GetBindingExpression( TextBox.TextProperty )?.UpdateTarget();
					extra_model_.cancel_comments();
					extra_model_.is_editing_comments = false;
					break;
				case picture_action_type.edit_tags:
					show_edit_tags();
					break;
				default:
					positioner_.on_action( action );
					break;
			}
		}

		// the toolbar's string actions
		private void on_toolbar_action( string action )
		{
			switch( action )
			{
				case "copy":
					do_action( picture_action_type.copy_selection );
					break;
				case "cut":
					do_action( picture_action_type.cut_selection );
					break;
				case "hide":
					do_action( picture_action_type.hide_selection );
					break;
				case "del":
					do_action( picture_action_type.delete_selection );
					break;
				case "undo":
					do_action( picture_action_type.undo );
					break;
				default:
					logger.Error( "unknown toolbar action " + action );
					break;
			}
		}

		private List<picture_ctrl_item> selected_pics()
		{
			var pics = positioner_.pics;
			return list_model_.sel_indexes().Where( i => i >= 0 && i < pics.Count ).Select( i => pics[ i ] ).ToList();
		}

		private List<string> selected_names() => selected_pics().Select( p => p.extra.full_name ).ToList();

		private static bool confirm( string question )
		{
			return msg_box.show_yes_no( question, msg_box.constants.delete_opacities, msg_box.result.no ) == msg_box.result.yes;
		}

		private void show_edit_tags()
		{
			var pics = selected_pics();
			if( pics.Count < 1 )
				return;
			var wnd = new edit_tags_window { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
			( wnd.DataContext as edit_tags_view_model ).set_pics( pics );
			wnd.ShowDialog();
			positioner_.needs_keyboard_focus = true;
		}

		private void on_pic_mouse_down( object sender, MouseButtonEventArgs e )
		{
			var pic = ( sender as FrameworkElement )?.DataContext as picture_ctrl_item;
			if( pic == null || pic.extra == null )
				return;
			positioner_.needs_keyboard_focus = true;
			// the main picture shows the selection; a double click on it toggles full screen
			if( pic == positioner_.main_picture )
			{
				if( e.ClickCount == 2 && positioner_.is_action_allowed( picture_action_type.toggle_full_screen_on_single_picture ) )
					positioner_.on_action( picture_action_type.toggle_full_screen_on_single_picture );
				return;
			}
			positioner_.on_click( pic );
		}

		// a thumbnail's pin glyph pins or unpins its picture, without selecting it
		private void on_pin_mouse_down( object sender, MouseButtonEventArgs e )
		{
			if( ( sender as FrameworkElement )?.DataContext is picture_ctrl_item pic )
				pic.is_pinned = !pic.is_pinned;
			e.Handled = true;
		}

		private void on_pics_area_mouse_wheel( object sender, MouseWheelEventArgs e )
		{
			if( e.OriginalSource is DependencyObject d && is_inside( d, extra_info ) )
				return;
			var action = e.Delta > 0 ? picture_action_type.scroll_up : picture_action_type.scroll_down;
			if( !positioner_.is_action_allowed( action ) )
				return;
			e.Handled = true;
			if( !positioner_.try_animate( action ) )
				positioner_.on_action( action );
		}

		private static bool is_inside( DependencyObject d, DependencyObject parent )
		{
			for( ; d != null; d = VisualTreeHelper.GetParent( d ) )
				if( d == parent )
					return true;
			return false;
		}

		private void on_scroll( object sender, ScrollEventArgs e )
		{
			list_model_.on_scroll( e.ScrollEventType );
		}

		private void on_pics_area_size_changed( object sender, SizeChangedEventArgs e )
		{
			list_model_.set_size( pics_canvas_host.ActualWidth, pics_canvas_host.ActualHeight );
		}

		private void on_pics_area_mouse_move( object sender, MouseEventArgs e )
		{
			update_zoom( e.GetPosition( pics_canvas_host ) );
		}

		private void on_pics_area_mouse_leave( object sender, MouseEventArgs e )
		{
			list_model_.is_zooming_and_hovering_main_pic = false;
		}

		// right button held while zooming shows the original, not the effect-processed, picture
		private void on_right_button_down( object sender, MouseButtonEventArgs e )
		{
			if( positioner_.is_zooming )
				positioner_.show_original_zoomed = true;
		}

		private void on_right_button_up( object sender, MouseButtonEventArgs e )
		{
			positioner_.show_original_zoomed = false;
		}

		/// <summary>
		/// The positioner works out where the zoom view goes (zooming_show_rect); the zoom view is
		/// fed the main picture's image and the pointer, and the part it magnifies is framed.
		/// </summary>
		private void update_zoom( Point mouse )
		{
			positioner_.mouse_pos = mouse;
			var main = positioner_.main_picture;
			var hovering = positioner_.is_zooming && !positioner_.single_pic_mode && main.is_visible && main.rect.Contains( mouse );
			list_model_.is_zooming_and_hovering_main_pic = hovering;
			if( !hovering )
				return;
			var img = main_picture_image();
			if( img == null )
				return;
			zoom.image = img;
			zoom.mouse_at( pics_canvas_host.TranslatePoint( mouse, img ) );
			zoom.is_generating = main.image_source == null;
			var r = zoom.zoom_rect;
			if( r.IsEmpty )
				return;
			list_model_.zooming_src_left = r.Left;
			list_model_.zooming_src_top = r.Top;
			list_model_.zooming_src_width = r.Width;
			list_model_.zooming_src_height = r.Height;
		}

		private Image main_picture_image()
		{
			var container = pics_ctrl.ItemContainerGenerator.ContainerFromItem( positioner_.main_picture ) as ContentPresenter;
			if( container == null || container.ContentTemplate == null )
				return null;
			return container.ContentTemplate.FindName( "img", container ) as Image;
		}

		// ----- extra info panel

		private void on_geocoding_click( object sender, MouseButtonEventArgs e )
		{
			var gps = positioner_.main_picture.extra?.gps;
			if( gps != null )
				positioner_.go_to_location( gps );
		}

		private void on_extra_info_got_focus( object sender, KeyboardFocusChangedEventArgs e )
		{
			extra_model_.update_focus_on_self( true );
		}

		private void on_comments_got_focus( object sender, KeyboardFocusChangedEventArgs e )
		{
			extra_model_.update_focus_on_self( true );
			extra_model_.is_editing_comments = true;
		}

		private void on_extra_info_lost_focus( object sender, KeyboardFocusChangedEventArgs e )
		{
			if( e.NewFocus is DependencyObject d && is_inside( d, extra_info ) )
				return;
			extra_model_.is_editing_comments = false;
			extra_model_.update_focus_on_self( false );
		}

		// ----- full screen and slideshow

		private Rect normal_bounds_;
		private WindowState normal_state_;

		private void on_full_screen_changed()
		{
			var full = positioner_.is_full_screen;
			// the scrollbar hides itself through the view model (single picture mode)
			toolbar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
			status_bar.Visibility = toolbar.Visibility;
			if( full )
			{
				normal_state_ = WindowState;
				normal_bounds_ = new Rect( Left, Top, Width, Height );
				folders_pane.Visibility = Visibility.Collapsed;
				left_pane_column.Width = new GridLength( 0 );
				WindowStyle = WindowStyle.None;
				WindowState = WindowState.Normal;
				WindowState = WindowState.Maximized;
			}
			else
			{
				stop_slideshow();
				WindowStyle = WindowStyle.SingleBorderWindow;
				WindowState = normal_state_;
				if( normal_state_ == WindowState.Normal )
				{
					Left = normal_bounds_.Left;
					Top = normal_bounds_.Top;
					Width = normal_bounds_.Width;
					Height = normal_bounds_.Height;
				}
				update_left_pane();
			}
		}

		/// <summary>
		/// Full screen, moving on by itself: the pointer's distance from the centre sets the speed and
		/// its side the direction; near the centre it pauses.
		/// </summary>
		private void start_slideshow()
		{
			if( positioner_.pics.Count < 1 )
				return;
			positioner_.is_full_screen = true;
			slideshow_ms_ = int.MinValue;
			if( slideshow_timer_ == null )
				slideshow_timer_ = common_util.new_timer( SLIDESHOW_TICK_MS, on_slideshow_tick, this, "slideshow" );
			slideshow_timer_.Start();
		}

		private void stop_slideshow()
		{
			slideshow_timer_?.Stop();
			next_slide_ = DateTime.MaxValue;
		}

		private void on_slideshow_tick()
		{
			var width = pics_canvas_host.ActualWidth;
			if( width <= 0 )
				return;
			var x = Mouse.GetPosition( pics_canvas_host ).X;
			var from_centre = Math.Max( -1, Math.Min( 1, ( x - width / 2 ) / ( width / 2 ) ) );
			int ms = 0;
			if( Math.Abs( from_centre ) > SLIDESHOW_DEAD_ZONE )
			{
				var speed = ( Math.Abs( from_centre ) - SLIDESHOW_DEAD_ZONE ) / ( 1 - SLIDESHOW_DEAD_ZONE );
				// rounded to 0.5 s so small pointer moves don't change the pace
				ms = ( int )Math.Round( ( SLIDESHOW_SLOWEST_MS - speed * ( SLIDESHOW_SLOWEST_MS - SLIDESHOW_FASTEST_MS ) ) / 500 ) * 500;
				ms *= Math.Sign( from_centre );
			}
			if( ms != slideshow_ms_ )
			{
				slideshow_ms_ = ms;
				list_model_.on_slideshow_change_ms( ms );
				next_slide_ = ms == 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds( Math.Abs( ms ) );
			}
			if( DateTime.Now < next_slide_ )
				return;
			next_slide_ = DateTime.Now.AddMilliseconds( Math.Abs( slideshow_ms_ ) );
			var action = slideshow_ms_ > 0 ? picture_action_type.move_right : picture_action_type.move_left;
			if( positioner_.is_action_allowed( action ) )
				positioner_.on_action( action );
		}

		// ----- drop, activation, wake-up, close

		private void on_drop( object sender, DragEventArgs e )
		{
			if( !( e.Data.GetData( DataFormats.FileDrop ) is string[] dropped ) )
				return;
			foreach( var f in dropped )
				folders_pane.on_drop_file( f );
		}

		private void on_activated( object sender, EventArgs e )
		{
			positioner_.is_active = true;
		}

		private void on_deactivated( object sender, EventArgs e )
		{
			positioner_.is_active = false;
		}

		/// <summary>
		/// A second copy holds the wake-up mutex for a few seconds: while it exists this window comes to
		/// the front, once.
		/// </summary>
		private void check_wake_up()
		{
			Mutex m;
			var exists = false;
			try
			{
				exists = Mutex.TryOpenExisting( WAKE_UP_MUTEX, out m );
				m?.Dispose();
			}
			catch( Exception e )
			{
				logger.Error( "can't check the wake-up mutex: " + e.Message );
			}

			if( exists && !woken_ )
			{
				ShowInTaskbar = true;
				common_util.bring_to_fg( this );
			}
			woken_ = exists;
		}

		private void on_closing( object sender, CancelEventArgs e )
		{
			save_state();
			// closing may just hide the window, if the settings say so (there is no tray icon): the next start wakes it up
			if( !exiting_ && sett.inst.close_app == close_app_type.minimize_to_tray )
			{
				e.Cancel = true;
				Hide();
				ShowInTaskbar = false;
				return;
			}
			mixpanel.send_close_stats();
			Application.Current.Shutdown();
		}

		private void save_state()
		{
			save_folder_tree();
			sett.inst.save();
			picture_cache.picture_cache_collection.inst.save_sync();
		}

		private void save_folder_tree()
		{
			try
			{
				var folders = folders_model;
				// before loading ends the tree is incomplete; the saved one is kept
				if( folders.load_complete )
					File.WriteAllText( folder_tree_file, folders.folders_root.to_json() );
			}
			catch( Exception e )
			{
				logger.Error( "can't save the folder tree: " + e.Message );
			}
		}
	}
}
