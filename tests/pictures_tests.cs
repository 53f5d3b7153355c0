/*
 * Tests of per-picture user data. Ratings, favourites, pins, comments and tags are stored by
 * picture_settings and read back by a new instance over the same folder. Deleting and hiding
 * through picture_ctrl_item and undo_action are tested, and so are deleted files that last beyond
 * one run. The last test looks up a place through geo_finder and its cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using common.geotags;
using common.picture;
using common.undo;
using picture_cache;
using Xunit;

namespace tests
{
	// Per-picture data, delete/hide with undo, places.
	public class pictures_tests
	{
		readonly string dir_;

		public pictures_tests()
		{
			dir_ = test_env.new_folder( "pictures" );
			picture_cache_collection.inst.init();
		}

		string new_pic( string name, int width = 40, int height = 30 )
		{
			return test_env.png( Path.Combine( dir_, name ), width, height );
		}

		[Fact]
		public void user_data_is_kept_between_runs_and_unpin_all_clears_pins()
		{
			var name = new_pic( "a.png" );
			// The trailing separator matters, because paths such as store_dir + "deleted_pics" are
			// built by plain concatenation.
			var store_dir = test_env.new_folder( "settings" ) + Path.DirectorySeparatorChar;
			var run1 = new picture_settings( store_dir );
			var item = new picture_ctrl_item { extra = run1.picture_info( name ) };
			item.set_rating_and_favorite( 8, true );
			item.is_pinned = true;
			item.extra.comments = "at the lake";
			item.extra.tags_string = "#sun #Beach";
			item.extra.tag += "dog";
			// Tags go from "#sun #Beach" by adding dog and removing sun, so "#Beach #dog" is
			// expected.
			item.extra.tag -= "sun";

			// read back by a new run, under another case of the path
			var info = new picture_settings( store_dir ).picture_info( name.ToUpper() );
			Assert.Equal( 8, info.rating );
			Assert.True( info.is_favorite );
			Assert.True( info.is_pinned );
			Assert.Equal( "at the lake", info.comments );
			Assert.Equal( "#Beach #dog", info.sorted_tags_string );

			// below the favourite rating, and without auto favourite, the heart is left alone
			item.set_rating_and_favorite( 6, true );
			Assert.False( item.is_favorite );
			item.is_favorite = true;
			item.set_rating_and_favorite( 2, false );
			Assert.True( item.is_favorite );

			var run2 = new picture_settings( store_dir );
			// unpin_all is written at once: a fresh instance below also sees the pin gone.
			run2.unpin_all();
			Assert.False( run2.picture_info( name ).is_pinned );
			Assert.False( new picture_settings( store_dir ).picture_info( name ).is_pinned );
			// The rating of 2 set above was stored without any explicit save.
			Assert.Equal( 2, new picture_settings( store_dir ).picture_info( name ).rating );
		}

		[Fact]
		public void undo_brings_back_deleted_files_and_hidden_pictures()
		{
			var names = new[] { new_pic( "d1.png" ), new_pic( "d2.png" ) };
			var deleted = names.Select( n => new picture_ctrl_item { extra = picture_settings.inst.picture_info( n ) } ).ToList();
			foreach( var p in deleted )
				p.is_deleted_from_photawe = true;
			// delete_pics takes the files away from disk, and the undo entry is added afterwards
			// for the same items.
			picture_settings.inst.delete_pics( names.ToList() );
			undo_action.inst.add_action( deleted, undo_action.action_type.delete );
			Assert.All( names, n => Assert.False( File.Exists( n ) ) );
			Assert.All( deleted, p => Assert.True( p.is_deleted && p.extra.is_deleted ) );
			// the reload tick found the file gone meanwhile
			deleted[0].is_deleted_outside_photawe = true;

			var hidden = new picture_ctrl_item { extra = picture_settings.inst.picture_info( new_pic( "h.png" ) ) };
			hidden.is_hidden = true;
			undo_action.inst.add_action( new List<picture_ctrl_item> { hidden }, undo_action.action_type.hide );

			// Undo runs newest first: the hide is undone and the deleted files stay gone.
			undo_action.inst.undo_last();
			Assert.False( hidden.is_hidden );
			Assert.False( hidden.extra.is_hidden );
			Assert.All( names, n => Assert.False( File.Exists( n ) ) );

			undo_action.inst.undo_last();
			// The second undo brings back both files, including the one flagged as deleted outside
			// the app.
			Assert.All( names, n => Assert.True( File.Exists( n ) ) );
			Assert.All( deleted, p => Assert.False( p.is_deleted || p.extra.is_deleted ) );
		}

		[Fact]
		public void deleted_files_of_an_earlier_run_are_gone_for_good()
		{
			var name = new_pic( "old.png" );
			var store_dir = test_env.new_folder( "settings" ) + Path.DirectorySeparatorChar;
			new picture_settings( store_dir ).delete_pics( new List<string> { name } );
			// The deleted file is kept in the deleted_pics folder of the store.
			Assert.Single( Directory.GetFiles( store_dir + "deleted_pics" ) );

			var next_run = new picture_settings( store_dir );
			// Creating the next instance empties deleted_pics, so undelete_pics has nothing to
			// restore.
			Assert.Empty( Directory.GetFiles( store_dir + "deleted_pics" ) );
			Assert.False( next_run.picture_info( name ).is_deleted );
			next_run.undelete_pics( new[] { name } );
			Assert.False( File.Exists( name ) );
		}

		[Fact]
		public void a_place_is_looked_up_once_then_read_from_the_cache_as_the_details_pane_asks()
		{
			// the pane (its view model can't load here) reads the cache, has the place looked up, reads again
			Assert.Null( geo_finder.inst.find_location_in_cache( -10, -140 ) );
			var found = geo_finder.inst.find_location( -10, -140 );
			// The looked-up result is stored, and the cache returns the same object.
			Assert.Same( found, geo_finder.inst.find_location_in_cache( -10, -140 ) );
			// nothing named within geo_finder.MAX_METERS: the coordinates
			Assert.Equal( "10.0000 S, 140.0000 W", found.friendly_name() );
		}
	}
}
