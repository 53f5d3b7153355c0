using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using common.folders;
using common.geotags;
using common.global_sett;
using log4net;
using maps_service;
using static_map;

namespace common_ui.maps
{
	/// <summary>
	/// World map of the located pictures under root. world_map_data says where the spots are; the map
	/// picture comes from the map server with a marker per spot, and the markers found in it
	/// (map_from_bitmap) become buttons that show the spot's pictures in the app. Hidden, never
	/// closed.
	/// </summary>
	public partial class world_map_window : Window
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private readonly world_map_data data_ = new world_map_data();
		private observable_folder_node root_;
		private bool loaded_;
		private bool go_to_pending_;
		private volatile int pics_to_load_count_;
		private bool pics_locations_known_;
		private int draw_index_;

		public world_map_window()
		{
			InitializeComponent();
			IsVisibleChanged += ( s, e ) =>
			{
				if( IsVisible && !loaded_ )
					reload();
			};
		}

		public Action<List<string>> view_in_photawe { set { data_.view_in_photawe = value; } }

		/// <summary>
		/// May be set from a worker thread.
		/// </summary>
		public int pics_to_load_count
		{
			set
			{
				pics_to_load_count_ = value;
				Dispatcher.BeginInvoke( (Action)update_status );
			}
		}

		public bool pics_locations_known
		{
			set
			{
				pics_locations_known_ = value;
				if( value )
				{
					loaded_ = false;
					if( IsVisible )
						reload();
				}
				update_status();
			}
		}

		public observable_folder_node root
		{
			set
			{
				if( root_ == value )
					return;
				root_ = value;
				loaded_ = false;
			}
		}

		public void go_to_location( gps_coordinate gps )
		{
			data_.go_to_location( gps );
			// a (re)load that follows keeps this place instead of showing all
			go_to_pending_ = true;
			draw();
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			e.Cancel = true;
			Hide();
		}

		private void update_status()
		{
			status.Text = pics_locations_known_
				? data_.pic_count + " located photos"
				: "Finding the locations of " + pics_to_load_count_ + " photos...";
		}

		private void reload()
		{
			if( root_ == null )
				return;
			loaded_ = true;
			var folders = new List<string>();
			root_.walk( n => folders.AddRange( n.picture_folders.Select( p => p.Item1 ) ), observable_folder_node.walk_type.file_system );
			Task.Run( () =>
			{
				data_.load( folders );
				Dispatcher.BeginInvoke( (Action)( () =>
				{
					if( !go_to_pending_ )
						data_.show_all( map_size() );
					go_to_pending_ = false;
					update_status();
					draw();
				} ) );
			} );
		}

		// the map picture's size: the space the window has, at most gps_util.MAX_MAP_SIZE
		private Size map_size()
		{
			var s = new Size( Math.Max( map_area.ActualWidth, 200 ), Math.Max( map_area.ActualHeight, 200 ) );
			return gps_util.scale_down( s, gps_util.MAX_MAP_SIZE );
		}

		/// <summary>
		/// Asks for the map picture with the spots marked, in the background; only the latest
		/// request is shown.
		/// </summary>
		private void draw()
		{
			var size = map_size();
			var spots = data_.spots( size ).ToList();
			var middle = data_.middle;
			var zoom = data_.zoom;
			var index = ++draw_index_;
			var address = sett.inst.map_server_url;
			Task.Run( () =>
			{
				try
				{
					var bytes = static_map_server.get_map( address, middle.latitude, middle.longitude, zoom, (int)size.Width, (int)size.Height,
						spots.Select( s => Tuple.Create( s.middle.latitude, s.middle.longitude ) ) );
					var map = map_from_bitmap.extract_from_bitmap( bmp_image_util.bytes_to_image( bytes ) );
					var matched = map.match_spots_to_ui_points( middle, spots );
					map.after_modification.Freeze();
					Dispatcher.BeginInvoke( (Action)( () =>
					{
						if( index == draw_index_ )
							show( map, matched );
					} ) );
				}
				catch( Exception e )
				{
					logger.Error( "can't draw the world map: " + e.Message );
				}
			} );
		}

		private void show( map_from_bitmap map, List<Tuple<Point, spot>> matched )
		{
			map_grid.Width = map.width;
			map_grid.Height = map.height;
			map_image.Source = map.after_modification;
			spots_canvas.Children.Clear();
			foreach( var m in matched )
			{
				var s = m.Item2;
				var count = s.point_count();
				var b = new Button
				{
					Content = count.ToString(),
					FontSize = 9,
					Padding = new Thickness( 2, 0, 2, 0 ),
					MinWidth = 16,
					Height = 16,
					ToolTip = count + " photos - click to view them",
				};
				b.Click += ( o, e ) => data_.select( s );
				Canvas.SetLeft( b, m.Item1.X - 8 );
				Canvas.SetTop( b, m.Item1.Y - 8 );
				spots_canvas.Children.Add( b );
			}
		}

		private void zoom_by( int delta )
		{
			data_.go_to( data_.middle, data_.zoom + delta );
			draw();
		}

		private void zoom_in_click( object sender, RoutedEventArgs e ) { zoom_by( 1 ); }

		private void zoom_out_click( object sender, RoutedEventArgs e ) { zoom_by( -1 ); }

		private void show_all_click( object sender, RoutedEventArgs e )
		{
			data_.show_all( map_size() );
			draw();
		}

		private void map_mouse_wheel( object sender, MouseWheelEventArgs e )
		{
			zoom_by( e.Delta > 0 ? 1 : -1 );
		}
	}
}
