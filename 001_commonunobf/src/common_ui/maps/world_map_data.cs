using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using common.folders;
using common.geotags;
using log4net;
using maps_service;
using picture_cache;

namespace common_ui.maps
{
	/// <summary>
	/// What the world map shows, free of WPF drawing types: the located pictures of some folders
	/// (from the picture cache), the map's middle and zoom, and the spots (groups of pictures)
	/// location_manager makes for that zoom and map size.
	/// </summary>
	public class world_map_data
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		// zoom used when going to one picture's location (a few streets)
		public const int LOCATION_ZOOM = 15;

		private readonly location_manager locations_ = new location_manager();
		private Dictionary<gps_coordinate, List<string>> guids_ = new Dictionary<gps_coordinate, List<string>>();
		private gps_coordinate middle_ = new gps_coordinate();
		private int zoom_ = gps_util.MIN_ZOOM;

		/// <summary>
		/// Called with the cache guids of the pictures of the spot the user chose.
		/// </summary>
		public Action<List<string>> view_in_photawe { get; set; }

		public gps_coordinate middle { get { lock( this ) return middle_; } }
		public int zoom { get { lock( this ) return zoom_; } }
		public int pic_count { get { lock( this ) return guids_.Values.Sum( g => g.Count ); } }

		/// <summary>
		/// Loads the pictures with a GPS position found in the picture cache under the given folders
		/// (and their sub-folders).
		/// </summary>
		public void load( IEnumerable<string> folders )
		{
			// cache keys are lower-case with backslashes, a doubled one collapsed (as on a network share)
			var roots = folders.Select( f => picture_folder_node.norm( f ).Replace( "\\\\", "\\" ) + "\\" ).Distinct().ToList();
			var guids = new Dictionary<gps_coordinate, List<string>>();
			foreach( var file in picture_cache_collection.inst.cached_files_with_location() )
			{
				if( !roots.Any( r => file.Key.StartsWith( r ) ) )
					continue;
				var gps = file.Value.gps_location;
				if( !guids.ContainsKey( gps ) )
					guids.Add( gps, new List<string>() );
				guids[ gps ].Add( file.Value.guid );
			}
			lock( this )
				guids_ = guids;
			locations_.points = guids.ToDictionary( kv => kv.Key, kv => kv.Value.Count );
			logger.Debug( "world map: " + pic_count + " located pictures in " + guids.Count + " places" );
		}

		/// <summary>
		/// Centres on all the pictures, at the closest zoom that still holds them all.
		/// </summary>
		public void show_all( Size size )
		{
			var points = locations_.points.Keys.ToList();
			if( points.Count == 0 )
				return;
			var all = new spot( points.ToDictionary( p => p, p => 1 ) );
			var z = gps_util.MAX_ZOOM;
			// every point within the radius spots() gathers from and its marker found in the picture
			while( z > gps_util.MIN_ZOOM && !points.All( p => on_map( p, all.middle, z, size )
				&& gps_coordinate.is_dist_within_meters( p, all.middle, gps_util.get_radius_meters( z, size ) ) ) )
				--z;
			go_to( all.middle, z );
		}

		public void go_to_location( gps_coordinate gps )
		{
			go_to( gps, LOCATION_ZOOM );
		}

		public void go_to( gps_coordinate gps, int zoom )
		{
			lock( this )
			{
				middle_ = gps;
				zoom_ = Math.Max( gps_util.MIN_ZOOM, Math.Min( gps_util.MAX_ZOOM, zoom ) );
			}
		}

		/// <summary>
		/// The groups of pictures on the map now: spot radius and the map's own radius follow the
		/// zoom and size; the whole world (lowest zoom) skips the distance filter. Only the spots whose
		/// markers map_from_bitmap finds in the map picture are kept, as it pairs markers and spots by
		/// their order.
		/// </summary>
		public IReadOnlyList<spot> spots( Size size )
		{
			gps_coordinate m;
			int z;
			lock( this )
			{
				m = middle_;
				z = zoom_;
			}
			if( locations_.points.Count == 0 )
				return new List<spot>();
			var map_radius = z <= gps_util.MIN_ZOOM ? long.MaxValue : gps_util.get_radius_meters( z, size );
			return locations_.get_spots_around_location( m, gps_util.get_spot_radius_meters( z, size ), map_radius )
				.Where( s => on_map( s.middle, m, z, size ) ).ToList();
		}

		/// <summary>
		/// Whether a marker at gps lands where map_from_bitmap finds it: its 2 x 2 pixels (Web
		/// Mercator, a 256-pixel world at zoom 0, as the map server draws) all inside the picture (a cut
		/// marker skews the marker size map_from_bitmap measures), and not in the bottom 25 rows of the
		/// right half, which map_from_bitmap.can_add_point skips.
		/// </summary>
		private static bool on_map( gps_coordinate gps, gps_coordinate middle, int zoom, Size size )
		{
			int width = (int)size.Width, height = (int)size.Height;
			var scale = 256 * Math.Pow( 2, zoom );
			var x = (int)Math.Round( ( gps.longitude + 180 ) / 360 * scale - ( middle.longitude + 180 ) / 360 * scale + width / 2.0 );
			var y = (int)Math.Round( mercator_y( gps.latitude ) * scale - mercator_y( middle.latitude ) * scale + height / 2.0 );
			return x >= 0 && x + 1 < width && y >= 0 && y + 1 < height && !( y >= height - 25 && x >= width / 2 );
		}

		// 0 (north) to 1 (south) across the world; the map stops at 85 degrees
		private static double mercator_y( double latitude )
		{
			var s = Math.Sin( Math.Max( -85, Math.Min( 85, latitude ) ) * Math.PI / 180 );
			return 0.5 - Math.Log( ( 1 + s ) / ( 1 - s ) ) / ( 4 * Math.PI );
		}

		/// <summary>
		/// The cache guids of the pictures of a spot.
		/// </summary>
		public List<string> guids( spot s )
		{
			lock( this )
				return s.points.Keys.Where( guids_.ContainsKey ).SelectMany( p => guids_[ p ] ).ToList();
		}

		/// <summary>
		/// The user chose a spot: its pictures are shown in the app.
		/// </summary>
		public void select( spot s )
		{
			view_in_photawe?.Invoke( guids( s ) );
		}
	}
}
