/*
 * Tests of the map service. Points are grouped into spots, spots are kept within a picture radius
 * and close spots are merged, and gps_util turns a zoom and view size into a radius and a spot
 * back into a zoom. Every point is placed by a metre offset from one fixed origin, so the
 * distances in the assertions can be read straight from the calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using common.geotags;
using maps_service;
using Xunit;

namespace tests
{
	// 002: grouping located points into spots, and the radius and zoom rules of gps_util.
	public class maps_service_tests
	{
		static readonly gps_coordinate origin_ = new gps_coordinate { latitude = 48.0, longitude = 2.0 };

		static gps_coordinate at( long east, long north ) { return origin_.offset_by_meters( east, north ); }

		static location_manager manager( IEnumerable<gps_coordinate> points )
		{
			// Each point is given a count of 2, so point_count() over all spots comes to twice the
			// number of points.
			return new location_manager { points = points.ToDictionary( p => p, p => 2 ) };
		}

		[Fact]
		public void spots_group_close_points_filter_by_picture_radius_and_merge_close_spots()
		{
			var a = new[] { at( 0, 0 ), at( 20, 0 ), at( 0, 20 ) };
			var b = new[] { at( 5000, 0 ), at( 5030, 0 ) };
			var far = at( 100000, 0 );
			// Points a[] lie within 20 m of each other, the two b[] points are 30 m apart, and far
			// is alone 100 km away.
			var lm = manager( a.Concat( b ).Concat( new[] { far } ) );

			var spots = lm.get_spots_around_location( origin_, 100, long.MaxValue );
			// Sizes 1, 2 and 3 are the far point, the b pair and the a triple, so no two of those
			// groups were merged.
			Assert.Equal( new[] { 1, 2, 3 }, spots.Select( s => s.points.Count ).OrderBy( n => n ) );
			// Six points at 2 each give 12.
			Assert.Equal( 12, spots.Sum( s => s.point_count() ) );

			// only points within 10 km of the middle
			Assert.Equal( 2, lm.get_spots_around_location( origin_, 100, 10000 ).Count );

			// a group 250 m away seeds its own spot, then merges (closer than 3 spot radii)
			lm = manager( a.Concat( b ).Concat( new[] { far, at( 250, 0 ) } ) );
			// The 250 m point joins the a spot, so there are still three spots.
			spots = lm.get_spots_around_location( origin_, 100, long.MaxValue );
			Assert.Equal( 3, spots.Count );
			// The a spot now holds its three points plus the one at 250 m.
			Assert.Equal( 4, spots.Single( s => s.points.ContainsKey( a[ 0 ] ) ).points.Count );
		}

		[Fact]
		public void forty_spots_or_more_double_the_spot_radius()
		{
			// 46 points 1 km apart give 46 single-point spots of 100 m; the radius doubles until fewer
			// than 40 spots remain, each point still in exactly one of them
			var far = at( 1000000, 0 );
			var line = Enumerable.Range( 0, 45 ).Select( i => at( 0, i * 1000 ) );
			// The line spans 44 km and far is 1000 km away.
			var spots = manager( line.Concat( new[] { far } ) ).get_spots_around_location( origin_, 100, long.MaxValue );
			Assert.InRange( spots.Count, 2, 39 );
			Assert.Equal( 46, spots.SelectMany( s => s.points.Keys ).Distinct().Count() );
			Assert.Equal( 46, spots.Sum( s => s.points.Count ) );
			// Far stays alone even after the radius has grown.
			Assert.Single( spots.Single( s => s.points.ContainsKey( far ) ).points );
		}

		[Fact]
		public void merge_keeps_the_first_count_of_a_shared_point_and_takes_the_bounding_box_middle()
		{
			var p1 = at( 0, 0 );
			var p2 = at( 100, 0 );
			var p3 = at( 100, 200 );
			var merged = spot.merge( new[]
			{
				new spot( new Dictionary<gps_coordinate, int> { [p1] = 2, [p2] = 1 } ),
				new spot( new Dictionary<gps_coordinate, int> { [p2] = 5, [p3] = 1 } ),
			} );
			// The shared p2 keeps the 1 from the first spot, not the 5: 2 + 1 + 1 = 4.
			Assert.Equal( 4, merged.point_count() );
			Assert.Equal( ( p1.latitude + p3.latitude ) / 2, merged.middle.latitude, 9 );
			Assert.Equal( ( p1.longitude + p3.longitude ) / 2, merged.middle.longitude, 9 );
			// The bounding box is 100 m by 200 m, so half its diagonal is sqrt(50² + 100²), about
			// 111.8 m.
			Assert.InRange( merged.radius_meters, 110, 112 );
		}

		[Fact]
		public void radius_halves_per_zoom_step_and_zoom_to_spot_follows_the_spot_size()
		{
			var size = new Size( 640, 480 );
			long r10 = gps_util.get_radius_meters( 10, size );
			Assert.InRange( gps_util.get_radius_meters( 9, size ) - 2 * r10, -2, 2 );
			// sizes above 640 are scaled down first
			Assert.Equal( r10, gps_util.get_radius_meters( 10, new Size( 1280, 960 ) ) );
			// Both sides are halved, so the aspect ratio is kept.
			Assert.Equal( new Size( 640, 400 ), gps_util.scale_down( new Size( 1280, 800 ), 640 ) );

			Assert.Equal( r10 / 400, gps_util.get_spot_radius_meters( 10, size ) );
			Assert.Equal( 10, gps_util.get_spot_radius_meters( 20, size ) );

			var small = new spot( new Dictionary<gps_coordinate, int> { [at( 0, 0 )] = 1, [at( 10, 0 )] = 1 } );
			var huge = new spot( new Dictionary<gps_coordinate, int> { [at( 0, 0 )] = 1, [at( 2000000, 0 )] = 1 } );
			Assert.Equal( 14, gps_util.zoom_to_spot( small, 10, size ) );
			Assert.Equal( 11, gps_util.zoom_to_spot( huge, 10, size ) );
			// The same huge spot gives 11 from zoom 10 but stays at 16 from zoom 16, so the result
			// depends on the current zoom as well as the spot.
			Assert.Equal( 16, gps_util.zoom_to_spot( huge, 16, size ) );
		}
	}
}
