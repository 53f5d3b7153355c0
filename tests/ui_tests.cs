/*
 * Tests the shared estimate view model and the world map. The estimate tests drive it through a
 * folder search, hand-built estimators and a worker thread, and record each change through
 * PropertyChanged. The map tests write located pictures into the picture cache, then load folders
 * into a world_map_data and check how its spots group, zoom and report guids. xUnit builds a new
 * instance for each test, so the constructor gives every test a fresh folder and an initialised
 * picture cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using common.folders;
using common.geotags;
using common.ui.estimate;
using common_ui.maps;
using maps_service;
using Newtonsoft.Json;
using picture_cache;
using Xunit;

namespace tests
{
	// 06: the progress estimate as the folder search drives it, and what the world map computes from
	// the picture cache and maps_service.
	public class ui_tests
	{
		public ui_tests()
		{
			test_env.new_folder( "ui" );
			picture_cache_collection.inst.init();
		}

		[Fact]
		public void the_estimate_follows_the_searchers_estimator_as_the_toolbar_reads_it()
		{
			var root = test_env.new_folder( "search" );
			foreach( var sub in new[] { "a", "a/x", "b", "c" } )
				Directory.CreateDirectory( Path.Combine( root, sub ) );
			var m = estimate_view_model.inst;
			var seen = new List<Tuple<string, object>>();
			var complete = new List<bool>();
			// Each notification reads the named property by reflection at that moment, so seen
			// holds the value as it was then, paired with is_complete.
			System.ComponentModel.PropertyChangedEventHandler read = ( s, e ) =>
			{
				var value = typeof( estimate_view_model ).GetProperty( e.PropertyName ).GetValue( m );
				seen.Add( Tuple.Create( e.PropertyName, value ) );
				complete.Add( m.is_complete );
			};
			m.PropertyChanged += read;
			// estimate_view_model.inst is shared by every test, so the handler is removed in
			// finally; a leftover one would record later tests' changes.
			try
			{
				folder_pictures_searcher.inst.search_single_folder( root );
			}
			finally
			{
				m.PropertyChanged -= read;
			}

			Func<string, List<object>> values = name => seen.Where( t => t.Item1 == name ).Select( t => t.Item2 ).ToList();
			var progress = values( "progress_value" ).Cast<int>().ToList();
			// A value strictly between 0 and 100 shows that progress was reported during the
			// search, not only at its end.
			Assert.Contains( progress, p => p > 0 && p < 100 );
			Assert.Equal( 100, progress.Last() );
			Assert.Contains( values( "details_msg" ), d => ( (string)d ).StartsWith( "Searching for Photos (" ) );
			Assert.Contains( values( "estimate_msg_very_short" ), d => ( (string)d ).EndsWith( "%" ) && d.ToString() != "100%" );
			Assert.Contains( values( "estimate_msg_long" ), d => ( (string)d ).StartsWith( "Searching for Photos: " ) );
			// The estimate must be incomplete at some point and complete at the end, with all
			// three messages cleared afterwards.
			Assert.Contains( false, complete );
			Assert.True( complete.Last() );
			Assert.Equal( "", m.details_msg );
			Assert.Equal( "", m.estimate_msg_long );
			Assert.Equal( "", m.estimate_msg_very_short );
		}

		[Fact]
		public void the_estimate_joins_running_estimators_and_shows_a_pause()
		{
			var m = estimate_view_model.inst;
			var a = new estimator( "Resizing" );
			var b = new estimator( "Indexing" );
			a.start( 10 );
			b.start( 30 );
			a.advance( 5 );
			b.advance( 15 );
			Assert.False( m.is_complete );
			// 5 of 10 plus 15 of 30 gives 20 of 40 in total, which is 50%.
			Assert.Equal( 50, m.progress_value );
			Assert.Equal( "Resizing, Indexing (20 of 40)", m.details_msg );
			Assert.Equal( "50%", m.estimate_msg_very_short );
			Assert.StartsWith( "Resizing, Indexing: 50% done, ", m.estimate_msg_long );
			Assert.EndsWith( " left", m.estimate_msg_long );

			// Pausing one running estimator is enough to pause the whole estimate.
			b.is_paused = true;
			Assert.True( m.is_paused );
			Assert.Equal( "paused", m.estimate_msg_very_short );
			Assert.Equal( "Resizing, Indexing (paused)", m.details_msg );

			// a finished one no longer counts; work found beyond the total raises it
			a.complete();
			b.is_paused = false;
			b.advance( 20 );
			// With a complete, only b counts: 15 + 20 = 35 exceeds its total of 30, so the total
			// becomes 35, giving 35 of 35 and 100.
			Assert.Equal( 100, m.progress_value );
			Assert.Equal( "Indexing (35 of 35)", m.details_msg );
			b.complete();
			Assert.True( m.is_complete );
		}

		[Fact]
		public void estimate_changes_made_on_a_worker_are_raised_on_the_dispatchers_thread()
		{
			var m = estimate_view_model.inst;
			var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
			var seen = new List<Tuple<string, System.Threading.Thread>>();
			System.ComponentModel.PropertyChangedEventHandler read = ( s, e ) => seen.Add( Tuple.Create( e.PropertyName, System.Threading.Thread.CurrentThread ) );
			// The handler records which thread raises each change, and dispatcher is reset to null
			// in finally so later tests do not use this thread's dispatcher.
			m.dispatcher = ui;
			m.PropertyChanged += read;
			try
			{
				var worker = new System.Threading.Thread( () => { var e = new estimator( "Worker" ); e.start( 4 ); e.advance(); e.complete(); } );
				worker.Start();
				worker.Join();
				// The worker has finished, yet nothing was raised on it, because its changes were
				// queued to this thread's dispatcher.
				Assert.Empty( seen );
				// what the worker queued runs when this thread's dispatcher does
				var frame = new System.Windows.Threading.DispatcherFrame();
				ui.BeginInvoke( System.Windows.Threading.DispatcherPriority.Background, (Action)( () => frame.Continue = false ) );
				// PushFrame runs this thread's dispatcher until the Background callback sets
				// Continue to false.
				System.Windows.Threading.Dispatcher.PushFrame( frame );
			}
			finally
			{
				m.dispatcher = null;
				m.PropertyChanged -= read;
			}
			Assert.Contains( seen, t => t.Item1 == "is_complete" );
			Assert.All( seen, t => Assert.Same( System.Threading.Thread.CurrentThread, t.Item2 ) );
		}

		// a located picture in the picture cache
		static string cache_picture( string folder, string name, string guid, double latitude, double longitude )
		{
			var full_name = Path.Combine( folder, name );
			// A JSON round trip from an anonymous object sets only these named fields on a
			// picture_cacheable_info.
			var info = JsonConvert.DeserializeObject<picture_cacheable_info>( JsonConvert.SerializeObject( new
			{
				guid, width = 4000, height = 3000, full_info_computed = true,
				gps_location = new { latitude, longitude },
			} ) );
			picture_cache_collection.inst.force_save( full_name, info );
			return guid;
		}

		[Fact]
		public void world_map_spots_group_the_located_pictures_and_a_spot_views_its_pictures()
		{
			var root = test_env.new_folder( "map" );
			var elsewhere = test_env.new_folder( "not_on_map" );
			var tower = new gps_coordinate { latitude = 48.8584, longitude = 2.2945 };
			var g1 = cache_picture( root, "a.jpg", "g1", tower.latitude, tower.longitude );
			var g2 = cache_picture( root, "sub/b.jpg", "g2", tower.latitude, tower.longitude );
			cache_picture( root, "c.jpg", "g3", 48.8530, 2.3499 );
			cache_picture( root, "d.jpg", "g4", 41.9022, 12.4539 );
			cache_picture( elsewhere, "e.jpg", "g5", tower.latitude, tower.longitude );
			// a folder on a network share
			cache_picture( @"\\server\share", "f.jpg", "g6", 41.9022, 12.4539 );

			var map = new world_map_data();
			List<string> viewed = null;
			map.view_in_photawe = g => viewed = g;
			map.load( new[] { root, @"\\server\share" } );
			// Six pictures are cached, but the elsewhere folder is not loaded, so only g1 to g4
			// and the share's g6 are counted.
			Assert.Equal( 5, map.pic_count );

			var size = new Size( 640, 480 );
			// Each spot is written as its sorted "lat,lon" keys joined by ';', and the list is
			// sorted, so the comparison does not depend on order.
			Func<IReadOnlyList<spot>, List<string>> groups = spots => spots
				.Select( s => string.Join( ";", s.points.Keys.Select( p => p.latitude + "," + p.longitude ).OrderBy( p => p ) ) )
				.OrderBy( s => s ).ToList();
			map.show_all( size );
			// Zoomed out to show everything, the two Paris places share a spot, while the two Rome
			// pictures form a single spot.
			Assert.Equal( new[] { "41.9022,12.4539", "48.853,2.3499;48.8584,2.2945" }, groups( map.spots( size ) ) );
			// close up at the tower, the other places are off the map
			map.go_to_location( tower );
			Assert.Equal( world_map_data.LOCATION_ZOOM, map.zoom );
			var near = map.spots( size );
			// At LOCATION_ZOOM only the tower's spot is on the map.
			Assert.Equal( new[] { "48.8584,2.2945" }, groups( near ) );

			map.select( near.Single( s => s.points.ContainsKey( tower ) ) );
			// g5 sits at the tower too, but its folder was not loaded, so selecting the spot
			// passes only g1 and g2 to view_in_photawe.
			Assert.Equal( new[] { g1, g2 }, viewed.OrderBy( g => g ) );
		}

		[Fact]
		public void world_map_sends_only_the_spots_whose_markers_the_map_picture_shows()
		{
			// at zoom 15 in Paris a pixel is about 3.1 m: 800 m north is past the top edge yet within
			// gps_util's radius; 700 m south, 300 m east is in the bottom-right strip map_from_bitmap skips
			var root = test_env.new_folder( "map_edges" );
			var tower = new gps_coordinate { latitude = 48.8584, longitude = 2.2945 };
			// e0 is the tower and e1 lies 300 m west and 300 m north, both inside the picture; e2
			// and e3 are the two cases the comment above describes.
			var places = new[] { tower, tower.offset_by_meters( -300, 300 ), tower.offset_by_meters( 0, 800 ), tower.offset_by_meters( 300, -700 ) };
			for( int i = 0; i < places.Length; i++ )
				cache_picture( root, i + ".jpg", "e" + i, places[ i ].latitude, places[ i ].longitude );
			var map = new world_map_data();
			map.load( new[] { root } );
			var size = new Size( 640, 480 );
			map.go_to_location( tower );
			Assert.Equal( new[] { "e0", "e1" }, map.spots( size ).SelectMany( s => map.guids( s ) ).OrderBy( g => g ) );
			// show all zooms out until every marker is shown
			map.show_all( size );
			// Four spots result, so at the zoom show_all picks none of the four places share a
			// spot.
			Assert.Equal( 4, map.spots( size ).Count );
		}
	}
}
