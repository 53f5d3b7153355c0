/*
 * Tests for page layout and background picture work. compute_picture_positions places a main
 * picture, an optional details panel and a grid of 100 px cells on an 800 px wide view. The layout
 * tests check that the view is tiled with no overlap, how arrow keys move the page, how panoramas
 * and portraits are fitted, and how the first index is clamped. The process tests build real bmp
 * files and drive all_processes_dispatcher step by step, checking cache filling, the order of
 * resizing and automatic tagging. A static resizer and some sett values are swapped for a test and
 * restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using common.folders;
using common.global_sett;
using common.picture;
using common.picture.process;
using common.picture_draw;
using common.tags;
using common.ui.estimate;
using image_recognition;
using picture_cache;
using Xunit;

namespace tests
{
	// The page layout (compute_picture_positions) and the background work (common.picture.process).
	public class layout_tests
	{
		/// <summary>
		/// Each instance writes its bmp files to its own folder from test_env.
		/// </summary>
		private readonly string dir_;

		public layout_tests()
		{
			dir_ = test_env.new_folder( "layout" );
		}

		/// <summary>
		/// sel equals first_pic_index, so the selected picture is the first one on the page.
		/// </summary>
		private static compute_picture_positions layout( int height, bool extra, IReadOnlyList<picture_ctrl_item> pics, int first = 0 )
		{
			// 800 wide, 8 to a row: 100 px cells; the main picture takes 3 x 3 cells
			return new compute_picture_positions
			{
				width = 800, height = height, pics_per_row = 8, main_pic_size = 3, show_extra_info = extra,
				pics = pics, first_pic_index = first, sel = first
			};
		}

		/// <summary>
		/// Items with no picture info; the tests use them as ordinary one-cell pictures.
		/// </summary>
		private static List<picture_ctrl_item> plain( int n ) => Enumerable.Range( 0, n ).Select( i => new picture_ctrl_item() ).ToList();

		/// <summary>
		/// Counts the distinct top edges among the visible cells.
		/// </summary>
		private static int rows( compute_picture_positions.rectangle_positions m ) => m.visible_pics.Select( v => v.Item1.Y ).Distinct().Count();

		// a real bitmap file of the given size, with its full info in the picture cache
		private string bitmap( string folder, string name, int w, int h )
		{
			var file = Path.Combine( folder, name );
			// Each row of 24-bit pixels is padded to a multiple of 4 bytes: width 50 gives 150
			// bytes, rounded up to 152.
			int stride = ( w * 3 + 3 ) / 4 * 4;
			using( var bw = new BinaryWriter( File.Create( file ) ) )
			{
				// A minimal uncompressed 24-bit bmp: file header, a 40-byte info header, then
				// all-zero pixel rows.
				bw.Write( (byte)'B' ); bw.Write( (byte)'M' ); bw.Write( 54 + stride * h ); bw.Write( 0 ); bw.Write( 54 );
				bw.Write( 40 ); bw.Write( w ); bw.Write( h ); bw.Write( (short)1 ); bw.Write( (short)24 );
				bw.Write( 0 ); bw.Write( stride * h ); bw.Write( 2835 ); bw.Write( 2835 ); bw.Write( 0 ); bw.Write( 0 );
				bw.Write( new byte[stride * h] );
			}
			return file;
		}

		private picture_ctrl_item pic( int w, int h )
		{
			var file = bitmap( dir_, Guid.NewGuid().ToString( "N" ) + ".bmp", w, h );
			// Resets the cache, then stores the file's full info so picture_info can read its real
			// size.
			picture_cache_collection.inst.init();
			picture_cache_collection.inst.file_info_fully_computed( file );
			return new picture_ctrl_item { extra = picture_settings.inst.picture_info( file ) };
		}

		[Theory]
		[InlineData( true, 600, 30 )]
		[InlineData( false, 600, 39 )]
		[InlineData( true, 650, 30 )]
		[InlineData( false, 650, 39 )]
		public void page_tiles_the_view_and_holds_avg_pics_per_page( bool extra, int height, int per_page )
		{
			// Worked numbers at height 600: 6 rows of 8 cells is 48, less the 9 cells of the main
			// picture, gives 39. With the details panel the left 3 columns are used on every row,
			// leaving 5 x 6 = 30. At 650 the seventh row is cut off.
			var pos = layout( height, extra, plain( 200 ) );
			var m = pos.find_rectangle_positions_cache_main_rect_height();
			var view = new Rect( 0, 0, 800, height );
			var rects = new[] { m.main_pic, m.extra_info }.Concat( m.visible_pics.Select( v => v.Item1 ) )
				.Select( r => Rect.Intersect( r, view ) ).Where( r => !r.IsEmpty && r.Width * r.Height > 0 ).ToList();
			for( int i = 0; i < rects.Count; i++ )
				for( int j = i + 1; j < rects.Count; j++ )
				{
					var o = Rect.Intersect( rects[i], rects[j] );
					Assert.True( o.IsEmpty || o.Width * o.Height == 0, rects[i] + " overlaps " + rects[j] );
				}
			// Together with the no-overlap check, the clipped areas add up to the whole view, so
			// it is fully tiled.
			Assert.Equal( 800.0 * height, rects.Sum( r => r.Width * r.Height ), 3 );

			Assert.Equal( per_page, pos.avg_pics_per_page() );
			// Exactly the first per_page pictures lie fully inside the view.
			var fully_visible = m.visible_pics.Where( v => v.Item1.Bottom <= height ).Select( v => v.Item2 ).ToList();
			Assert.Equal( Enumerable.Range( 0, per_page ), fully_visible );
		}

		[Theory]
		[InlineData( true, 0, 5 )]
		public void arrow_down_and_up_move_the_page_by_one_row( bool extra, int first, int one_row_down )
		{
			var pos = layout( 600, extra, plain( 200 ), first );
			var m = pos.find_rectangle_positions();

			var down = pos.simulate_arrow_down( m.main_pic, m.extra_info, rows( m ) );
			Assert.Equal( one_row_down, down.visible_pics.Min( v => v.Item2 ) );
			// The simulation does not move the real page.
			Assert.Equal( first, pos.first_pic_index );
			// the positioner then shows the no-shuffle layout of that first picture
			pos.first_pic_index = one_row_down;
			// The page one row down must match the no-shuffle layout started at that index.
			Assert.Equal( pos.find_rectangle_positions_no_shuffle().visible_pics, down.visible_pics );

			var up = pos.simulate_arrow_up( m.main_pic, m.extra_info, rows( m ) );
			Assert.Equal( first, up.visible_pics.Min( v => v.Item2 ) );
		}

		[Fact]
		public void arrows_stop_at_the_ends_and_first_index_is_clamped()
		{
			var pos = layout( 600, true, plain( 12 ), 50 );
			var m = pos.find_rectangle_positions();
			// A first index past the end is clamped to the last picture, 11 of 12.
			Assert.Equal( 11, pos.first_pic_index );
			pos.first_pic_index = 0;
			m = pos.find_rectangle_positions();
			Assert.Equal( 0, pos.simulate_arrow_up( m.main_pic, m.extra_info, rows( m ) ).visible_pics.Min( v => v.Item2 ) );
			Assert.Equal( Enumerable.Range( 0, 12 ), m.visible_pics.Select( v => v.Item2 ) );
		}

		[Fact]
		public void panorama_takes_two_cells_and_a_shuffle_fills_the_row_end()
		{
			// 5 cells beside the main picture; the panorama (index 4) misses the last cell of the first row
			var pics = Enumerable.Range( 0, 12 ).Select( i => i == 4 ? pic( 90, 30 ) : pic( 40, 30 ) ).ToList();
			var pos = layout( 600, true, pics );

			var shuffled = pos.find_rectangle_positions().visible_pics;
			// Pictures 0 to 3 fill x 300 to 600, leaving one cell at x 700. The shuffle puts 5
			// there and moves the panorama to the next row.
			Assert.Equal( new[] { 0, 1, 2, 3, 5, 4, 6 }, shuffled.Take( 7 ).Select( v => v.Item2 ) );
			Assert.Equal( 700, shuffled[4].Item1.X );
			Assert.Equal( new Rect( 300, 100, 200, 100 ), shuffled[5].Item1 );

			var kept = pos.find_rectangle_positions_no_shuffle().visible_pics;
			Assert.Equal( Enumerable.Range( 0, 12 ), kept.Select( v => v.Item2 ) );
			// Without shuffling the panorama goes to the next row, and no picture moves into the x
			// 700 cell.
			Assert.Equal( new Rect( 300, 100, 200, 100 ), kept[4].Item1 );

			var fast = pos.find_rectangle_positions_fast().visible_pics;
			// The fast layout leaves the panorama in a single cell.
			Assert.Equal( new Rect( 700, 0, 100, 100 ), fast[4].Item1 );
		}

		[Fact]
		public void main_rect_takes_the_picture_shape_above_the_details_panel()
		{
			var wide = pic( 80, 30 );
			var tall = pic( 30, 80 );
			var pos = layout( 600, true, new List<picture_ctrl_item> { wide, tall } );
			var m = pos.find_rectangle_positions();
			// 300 px wide at the 80:30 shape gives 112.5, kept as 112; the details panel takes the
			// remaining 488.
			Assert.Equal( 112, m.main_pic.Height ); // 300 * 30 / 80
			Assert.Equal( new Rect( 0, 112, 300, 488 ), m.extra_info );

			// a portrait is capped so the details panel keeps a row
			Rect main = m.main_pic, extra = m.extra_info;
			// Returns true because it changed the rects: the portrait's 800 px height is capped at
			// 500, leaving one 100 px row for details.
			Assert.True( pos.adjust_main_and_extra_rects( tall, 600, ref main, ref extra ) );
			Assert.Equal( new Rect( 0, 0, 300, 500 ), main );
			Assert.Equal( new Rect( 0, 500, 300, 100 ), extra );
			// A second call with the already fitted rects changes nothing.
			Assert.False( pos.adjust_main_and_extra_rects( tall, 600, ref main, ref extra ) );
			// the cached height is the one last fitted; the full layout fits the selection again
			Assert.Equal( 500, pos.find_rectangle_positions_cache_main_rect_height().main_pic.Height );
			Assert.Equal( 112, pos.find_rectangle_positions().main_pic.Height );

			// without the details panel the main picture keeps its cells
			pos.show_extra_info = false;
			m = pos.find_rectangle_positions();
			main = m.main_pic;
			extra = m.extra_info;
			Assert.Equal( new Rect( 0, 0, 300, 300 ), main );
			// With no details panel the main picture keeps its 3 x 3 cells, so nothing is
			// adjusted.
			Assert.False( pos.adjust_main_and_extra_rects( wide, 600, ref main, ref extra ) );
		}

		[Fact]
		public void update_cache_fills_the_cache_with_full_info_and_calls_back()
		{
			var sub = Directory.CreateDirectory( Path.Combine( dir_, "sub" ) ).FullName;
			var a = bitmap( dir_, "a.bmp", 40, 30 );
			var b = bitmap( sub, "b.bmp", 50, 20 );
			// the tree as the folders view builds it from the searcher
			folder_pictures_searcher.inst.search_single_folder( dir_ );
			var root = picture_folder_node.create_new_root();
			folder_pictures_searcher.inst.picture_folders().update_observable_collection( root );

			// Both callbacks are expected: on_update_sync_complete and the one passed to
			// update_cache.
			var proc = new all_processes_dispatcher( new all_pictures_to_process() );
			var tree_done = new ManualResetEventSlim();
			var done = new ManualResetEventSlim();
			proc.on_update_sync_complete = () => tree_done.Set();
			proc.update_cache( root, () => done.Set() );
			Assert.True( done.Wait( 60000 ) );
			Assert.True( tree_done.IsSet );
			Assert.False( proc.is_updating_file_cache() );

			var info_a = picture_cache_collection.inst.file_info( a );
			var info_b = picture_cache_collection.inst.file_info( b );
			Assert.True( info_a.full_info_computed && info_b.full_info_computed );
			// The sizes come from the bmp headers written above.
			Assert.Equal( new Size( 40, 30 ), info_a.size );
			Assert.Equal( new Size( 50, 20 ), info_b.size );
		}

		/// <summary>
		/// Stands in for the real resizer: it records the order of calls and writes a tiny small
		/// file in place of a resized picture.
		/// </summary>
		private class recording_resizer : picture_resizer
		{
			public bool pause_resize { get; set; }
			public readonly List<string> resized = new List<string>();

			public bool resize( string full_name, string small_name )
			{
				// The lock guards the list, because resize runs in the background while the test
				// sleeps and then reads it.
				lock( resized ) resized.Add( full_name );
				Directory.CreateDirectory( Path.GetDirectoryName( small_name ) );
				// The small file is created so the File.Exists check on small_pic_file passes.
				File.WriteAllText( small_name, "small" );
				return true;
			}
		}

		[Fact]
		public void resizing_goes_page_first_then_out_from_the_selection_and_waits_for_the_loader_and_the_search()
		{
			var names = Enumerable.Range( 0, 6 ).Select( i => bitmap( dir_, "p" + i + ".bmp", 40, 30 ) ).ToList();
			var sorted = names.Select( n => new picture_ctrl_item { extra = picture_settings.inst.picture_info( n ) } ).ToList();
			var to_process = new all_pictures_to_process();
			// The third argument is the index the resize order spreads out from; see the expected
			// order below.
			to_process.reapply( null, sorted, 3 );
			var proc = new all_processes_dispatcher( to_process );
			proc.current_page_pics( new List<string> { names[0] } );
			var resizer = new recording_resizer { pause_resize = true };
			// The resizer is static and shared, so the real one is put back in finally.
			var old = all_processes_dispatcher.resizer;
			all_processes_dispatcher.resizer = resizer;
			try
			{
				proc.next_step();
				// While pause_resize is set, nothing gets resized.
				Thread.Sleep( 200 );
				Assert.Empty( resizer.resized );
				// nor while the folder search runs
				var search = new estimator( "search" );
				// A started, not yet completed estimator counts as a running search, so resizing
				// still waits.
				search.start( 5 );
				proc.searcher_estimator = search;
				resizer.pause_resize = false;
				proc.next_step();
				Thread.Sleep( 200 );
				Assert.Empty( resizer.resized );

				search.complete();
				// Steps until resizing ends, up to 1000 times.
				for( int i = 0; i < 1000 && proc.is_resizing(); i++ )
				{
					proc.next_step();
					Thread.Sleep( 10 );
				}
				Assert.False( proc.is_resizing() );
				// First the page picture 0, then index 3, then outward alternately after and
				// before it: 4, 2, 5, 1.
				Assert.Equal( new[] { 0, 3, 4, 2, 5, 1 }.Select( i => names[i] ), resizer.resized );
				Assert.All( names, n => Assert.True( File.Exists( all_processes_dispatcher.small_pic_file( n ) ) ) );
			}
			finally
			{
				all_processes_dispatcher.resizer = old;
			}
		}

		[Fact]
		public void background_step_finds_the_automatic_tags_the_list_shows_as_computing_while_the_timing_allows()
		{
			var a = bitmap( dir_, "night.bmp", 40, 30 );
			var proc = new all_processes_dispatcher( new all_pictures_to_process() );
			proc.current_page_pics( new List<string> { a } );
			// The setting is global, so its value is saved and restored in finally.
			var timing = sett.inst.recognize_auto_tags_timing;
			try
			{
				sett.inst.recognize_auto_tags_timing = recognize_auto_tags_timing_type.never;
				proc.next_step();
				Thread.Sleep( 200 );
				// With timing never, a step computes no tags.
				Assert.Null( used_tags.inst.get_auto_tags_for_single_file( a ) );

				sett.inst.recognize_auto_tags_timing = recognize_auto_tags_timing_type.always;
				// Steps until the tags appear, up to 1000 times.
				for( int i = 0; i < 1000 && used_tags.inst.get_auto_tags_for_single_file( a ) == null; i++ )
				{
					proc.next_step();
					Thread.Sleep( 10 );
				}
				// what the recognition service answered for the picture
				Assert.Equal( new auto_tags( recognition_client.analyze( a ).keywords ).ToString(), used_tags.inst.get_auto_tags_for_single_file( a ).ToString() );
			}
			finally
			{
				sett.inst.recognize_auto_tags_timing = timing;
			}
		}
	}
}
