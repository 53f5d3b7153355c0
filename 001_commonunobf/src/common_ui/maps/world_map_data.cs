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
			// cache keys are lower-case with backslashes
			var roots = folders.Select( f => picture_folder_node.norm( f ) + "\\" ).Distinct().ToList();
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
			while( z > gps_util.MIN_ZOOM && gps_util.get_radius_meters( z, size ) / 2 < all.radius_meters )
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
		/// zoom and size; the whole world (lowest zoom) skips the distance filter.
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
			return locations_.get_spots_around_location( m, gps_util.get_spot_radius_meters( z, size ), map_radius );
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
