/*
 * Tests for the folder tree built from real folders made on disk. Each test writes folders and
 * pictures under its own test folder and fills the shared folder_pictures_searcher, either
 * directly or through search_and_wait. It then builds a fresh My Photos tree with my_photos(),
 * which copies the searcher's folders into observable nodes and recounts them. Checks cover the
 * tree shape, picture counts, the checked or ignored state that the applied_filter selects from,
 * json save and load, My Devices and My Shortcuts nodes, and albums. The constructor resets the
 * searcher and the picture cache, which are process-wide singletons, so each test starts from an
 * empty tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using brinorix.folders_and_albums;
using common.album;
using common.filter;
using common.folders;
using common.global_sett;
using common.picture_draw;
using picture_cache;
using Xunit;

namespace tests
{
	// The folder tree, the picture-folder searcher, My Devices / My Shortcuts nodes and albums, on folders the tests make.
	public class folders_tests
	{
		/// <summary>
		/// Each test instance gets its own folder from test_env.new_folder; every path below is
		/// built under it.
		/// </summary>
		readonly string dir_;
		readonly folder_pictures_searcher searcher_ = folder_pictures_searcher.inst;

		/// <summary>
		/// xUnit makes a new instance for each test, so this reset runs before every test.
		/// </summary>
		public folders_tests()
		{
			dir_ = test_env.new_folder( "folders" );
			picture_cache_collection.inst.init();
			searcher_.clear();
		}

		/// <summary>
		/// Writes a png of the given size at rel under dir_ and returns its full path, which the
		/// tests compare with the searcher's picture lists.
		/// </summary>
		string pic( string rel, int width = 400, int height = 300 )
		{
			return test_env.png( Path.Combine( dir_, rel ), width, height );
		}

		/// <summary>
		/// Directory.CreateDirectory does nothing for an existing folder, so this is used both to
		/// create folders and to get the full path of ones already made. Because of that it must
		/// not be called for a folder that should stay gone.
		/// </summary>
		string folder( string rel ) => Directory.CreateDirectory( Path.Combine( dir_, rel ) ).FullName;

		// root/a: 2 pictures (+ a text file), root/b: empty, root/c/d: 1 picture, root/e/f: a text file only
		void make_tree()
		{
			// So a and c (through c/d) hold 3 pictures in all, while b and e hold none.
			pic( @"root/a/x.png" );
			pic( @"root/a/y.JPG" );
			File.WriteAllText( Path.Combine( folder( @"root/a" ), "notes.txt" ), "no picture" );
			folder( @"root/b" );
			pic( @"root/c/d/z.gif" );
			File.WriteAllText( Path.Combine( folder( @"root/e/f" ), "readme.txt" ), "no picture" );
		}

		// the app's tree: top root, then My Photos with the searcher's folders
		observable_folder_node my_photos()
		{
			// add_child returns the new child, so photos is the My Photos node and photos.root is
			// the top node.
			var photos = observable_folder_node.create_new_root().add_child( picture_folder_node.create_new_root() );
			photos.dummy_name = "My Photos";
			update( photos );
			return photos;
		}

		/// <summary>
		/// Copies the searcher's current folders into the existing node tree, then recounts so
		/// pictures_count matches the nodes just synced.
		/// </summary>
		void update( observable_folder_node photos )
		{
			searcher_.picture_folders().update_observable_collection( photos );
			photos.compute_pictures_count();
		}

		/// <summary>
		/// The handler is set before search_async so the completion cannot be missed. The 20 second
		/// wait makes a stuck search fail the test instead of hanging it.
		/// </summary>
		void search_and_wait( string folder, search_info si )
		{
			var done = new ManualResetEventSlim();
			searcher_.on_search_complete = f => done.Set();
			searcher_.search_async( folder, si );
			Assert.True( done.Wait( 20000 ) );
		}

		/// <summary>
		/// Last path component of each child, e.g. "a" for dir_/root/a.
		/// </summary>
		static IEnumerable<string> names( observable_folder_node n ) => n.children.Select( c => Path.GetFileName( c.full_name ) );

		[Fact]
		public void search_finds_picture_folders_and_the_tree_shows_them_with_counts_and_follows_changes()
		{
			make_tree();
			search_and_wait( folder( "root" ), new search_info() );
			var photos = my_photos();
			var root = photos.children.Single();
			// b (empty) and e (only a text file below it) get no node by default.
			Assert.Equal( new[] { "a", "c" }, names( root ) );
			var a = root.children[0];
			// notes.txt is left out, and the upper-case .JPG extension is still taken as a
			// picture.
			Assert.Equal( new[] { "x.png", "y.JPG" }, a.picture_folders.Single().Item2.pictures.Select( Path.GetFileName ) );
			Assert.Equal( 2, a.pictures_count );
			Assert.Equal( 1, root.children[1].pictures_count );
			// 2 in a plus 1 under c gives 3 for My Photos.
			Assert.Equal( 3, photos.pictures_count );
			Assert.True( searcher_.picture_folders().is_same_tree( photos ) );
			// The search also fills the picture cache with the files it found.
			Assert.Equal( 2, picture_cache_collection.inst.cached_files_in_folder( a.full_name ).Count );

			// a picture added, another removed: the re-search updates the same nodes
			a.is_expanded = true;
			pic( @"root/a/w.bmp" );
			File.Delete( Path.Combine( dir_, @"root/c/d/z.gif" ) );
			search_and_wait( folder( "root" ), new search_info() );
			// The tree built earlier no longer matches the searcher's new result until update
			// runs.
			Assert.False( searcher_.picture_folders().is_same_tree( photos ) );
			update( photos );
			// c lost its only picture, so root keeps a single child, and it is the same node
			// object with its expanded state.
			Assert.Same( a, root.children.Single() );
			Assert.True( a.is_expanded );
			// x, y and the new w in a: still 3.
			Assert.Equal( 3, photos.pictures_count );
		}

		[Fact]
		public void search_rules_forced_nodes_add_types_subfolders_synced_files_and_clear()
		{
			make_tree();
			var root = folder( "root" );
			// empty folders down to force_levels get a node: all of them, or only those without subfolders
			searcher_.search_single_folder( root );
			Assert.Equal( new[] { "a", "c" }, names( my_photos().children.Single() ) );
			// force_all with one level adds every empty direct subfolder, so b and e appear.
			search_and_wait( root, new search_info { force_type = node_force_type.force_all, force_levels = 1 } );
			Assert.Equal( new[] { "a", "b", "c", "e" }, names( my_photos().children.Single() ) );
			// force_if_no_subfolders keeps b but drops e, because e has the subfolder f.
			search_and_wait( root, new search_info { force_type = node_force_type.force_if_no_subfolders, force_levels = 1 } );
			Assert.Equal( new[] { "a", "b", "c" }, names( my_photos().children.Single() ) );

			// a folder already in the tree is not searched again by drag-and-drop; Add Folder re-searches it in place
			pic( @"root/a/new.png" );
			// add_if_no_add_subfolder skips a, which is already in the tree, so new.png is not
			// counted and the total stays 3.
			search_and_wait( folder( @"root/a" ), new search_info { add = add_search_type.add_if_no_add_subfolder } );
			Assert.Equal( 3, my_photos().pictures_count );
			// add_repl searches a again in place: 3 + new.png = 4.
			search_and_wait( folder( @"root/a" ), new search_info { add = add_search_type.add_repl } );
			Assert.Equal( 4, my_photos().pictures_count );

			// a subfolder searched alone, then its parent: the parent's node takes it in
			searcher_.clear();
			// After clear, d searched alone becomes a top-level node.
			searcher_.search_single_folder( folder( @"root/c/d" ) );
			Assert.Equal( new[] { "d" }, names( my_photos() ) );
			// Searching root afterwards leaves root as the only top node, with d taken under it.
			searcher_.search_single_folder( root );
			Assert.Equal( new[] { "root" }, names( my_photos() ) );

			// synced files are indexed in their folder; other files are not
			var synced = pic( @"root/sync/s.png" );
			// Only the png is indexed. The sync is handled in the background, so the loop below
			// polls for up to 200 x 50 ms.
			searcher_.files_sync += new[] { synced, Path.Combine( dir_, "root", "other.txt" ) };
			for ( int i = 0; i < 200 && my_photos().find_by_folder_name( folder( @"root/sync" ) ) == null; ++i )
				Thread.Sleep( 50 );
			Assert.Equal( 1, my_photos().find_by_folder_name( folder( @"root/sync" ) ).pictures_count );

			searcher_.clear();
			Assert.Empty( my_photos().children );
		}

		[Fact]
		public void pictures_of_odd_size_are_ignored()
		{
			var good = pic( @"odd/good.png" );
			// 4000 x 150 is far wider than the 4:3 default of pic().
			var thin = pic( @"odd/thin.png", 4000, 150 );
			searcher_.search_single_folder( folder( "odd" ) );
			// Both files get their full info in the cache before the ratio check runs.
			picture_cache_collection.inst.file_info_fully_computed( good );
			picture_cache_collection.inst.file_info_fully_computed( thin );
			searcher_.ignore_weird_ratios();
			var pf = my_photos().children.Single().picture_folders.Single().Item2;
			Assert.Equal( new[] { good }, pf.pictures );
			// The folder keeps only good.png and records that it dropped a picture.
			Assert.True( pf.contains_ignored_pictures );
		}

		[Fact]
		public void checking_folders_changes_what_the_filter_selects()
		{
			make_tree();
			searcher_.search_single_folder( folder( "root" ) );
			var photos = my_photos();
			var root = photos.children.Single();
			var a = root.children[0];
			var c = root.children[1];
			var filter = new applied_filter( Dispatcher.CurrentDispatcher ) { root = photos };
			// Reapplies the filter and returns how many items it selects now.
			Func<int> selected = () => { filter.force_reapply(); return filter.filtered_ctrl_items.Count; };
			int toggles = 0;
			// Counts each time any_toggle_done turns true, then clears it so the next toggle
			// raises the change again.
			photos.root.PropertyChanged += ( s, e ) => { if ( e.PropertyName == "any_toggle_done" && photos.any_toggle_done ) { toggles++; photos.any_toggle_done = false; } };
			// Nothing is checked yet, so the filter selects nothing.
			Assert.Equal( 0, selected() );

			// one folder at a time: checking c unchecks a; checking a parent takes its subfolders along
			a.is_checked = true;
			// a holds 2 pictures.
			Assert.Equal( 2, selected() );
			c.is_checked = true;
			Assert.False( a.is_checked );
			// c holds no pictures itself; its picture is in d.
			Assert.Equal( 0, selected() );
			c.check_descendants();
			// check_descendants takes d along, so d's 1 picture is selected.
			Assert.Equal( 1, selected() );
			Assert.Equal( 1, photos.checked_pictures_count() );
			root.is_checked = true;
			Assert.True( c.is_checked );
			root.check_descendants();
			Assert.Equal( 3, selected() );
			// The handler saw three toggles during the checks above.
			Assert.Equal( 3, toggles );

			// several folders at once
			root.is_checked = false;
			root.uncheck_descendants();
			photos.select_multi_folders = true;
			a.is_checked = true;
			c.is_checked = true;
			c.check_descendants();
			Assert.Equal( 3, selected() );

			// a hidden folder's pictures leave the counts and the selection
			a.is_ignored = !a.is_ignored;
			// Only d's picture is left once a is hidden.
			Assert.Equal( 1, selected() );
			Assert.Equal( 1, photos.checked_pictures_count() );
			// pictures_count changes only when it is recomputed.
			photos.compute_pictures_count();
			Assert.Equal( 1, photos.pictures_count );
			a.is_ignored = !a.is_ignored;
			Assert.False( a.is_ignored );
			Assert.Equal( 3, selected() );

			// a checked shortcut stands for its folder (and subfolders); one folder at a time, it is the only one,
			// and an album is made of the files it shows, not of the checked folders
			Assert.True( filter.is_folders_only() );
			photos.select_multi_folders = false;
			// The shortcut points to c, so checking it selects d's 1 picture and unchecks a in
			// one-folder mode.
			var link = photos.root.add_child_dummy( "My Shortcuts" ).add_child_link( c.full_name );
			link.is_checked = true;
			Assert.False( a.is_checked );
			Assert.Equal( 1, selected() );
			Assert.False( filter.is_folders_only() );
		}

		[Fact]
		public void moved_folder_leaves_its_old_place_in_the_tree_and_joins_the_new_one()
		{
			make_tree();
			// a checked, expanded top folder that the search of its parent puts under the parent keeps its state
			search_and_wait( folder( @"root/a" ), new search_info() );
			var photos = my_photos();
			// The chained assignment sets both is_expanded and is_checked to true.
			photos.children.Single().is_checked = photos.children.Single().is_expanded = true;
			search_and_wait( folder( "root" ), new search_info() );
			update( photos );
			var root = photos.children.Single();
			Assert.Equal( new[] { "a", "c" }, names( root ) );
			Assert.True( root.children[0].is_checked && root.children[0].is_expanded );
			Assert.False( root.children[1].is_checked );

			root.is_checked = true;
			root.check_descendants();
			var to = Path.Combine( folder( @"root/b" ), "a" );
			Directory.Move( folder( @"root/a" ), to );
			// The old path is built with Path.Combine because folder() would create it again. A
			// re-search of the now missing folder takes it out of the tree.
			search_and_wait( Path.Combine( dir_, @"root/a" ), new search_info { add = add_search_type.add_repl } );
			search_and_wait( to, new search_info { add = add_search_type.add_repl } );
			update( photos );
			// a now sits under b, and b appears because it holds a.
			Assert.Equal( new[] { "b", "c" }, names( root ) );
			Assert.Equal( 2, root.find_by_folder_name( to ).pictures_count );
			// found under a checked folder, it is checked
			Assert.True( root.find_by_folder_name( to ).is_checked );
		}

		[Fact]
		public void album_is_shown_instead_of_the_checked_folders_and_the_folder_views_are_counted()
		{
			make_tree();
			searcher_.search_single_folder( folder( "root" ) );
			var photos = my_photos();
			photos.children.Single().children[0].is_checked = true;
			var filter = new applied_filter( Dispatcher.CurrentDispatcher ) { root = photos };
			// The friendly filter "y" keeps only y.JPG, so 1 of a's 2 pictures passes.
			filter.raw_filter.friendly_filter_string = "y";
			var model = new albums_view_model();
			model.update_counts( filter.filtered_ctrl_items.Count, filter.all_item_count );
			// The first two album entries show the filtered and unfiltered counts passed to
			// update_counts.
			Assert.Equal( new[] { "Current Folder View (1)", "Current Folder View Unfiltered (2)" }, model.albums.Take( 2 ).Select( a => a.name ) );

			filter.raw_filter.clear();
			// Setting files shows the album's files in place of the checked folder a.
			filter.files = album.from_folders( "Trip", new List<string> { folder( @"root/c/d" ) } ).valid_files;
			Assert.Equal( new[] { "z.gif" }, filter.filtered_ctrl_items.Select( p => p.extra.name ) );
			// Clearing files goes back to the checked folder's 2 pictures.
			filter.files = null;
			Assert.Equal( 2, filter.filtered_ctrl_items.Count );
		}

		[Fact]
		public void delete_folder_finds_the_pictures_it_counted_in_a_folder_not_checked()
		{
			make_tree();
			searcher_.search_single_folder( folder( "root" ) );
			var filter = new applied_filter( Dispatcher.CurrentDispatcher ) { root = my_photos() };
			// No folder is checked, so the filter selects nothing.
			Assert.Empty( filter.filtered_ctrl_items );
			// The folder's pictures are still found although a is not checked.
			var counted = filter.get_filtered_items_for_folder( folder( @"root/a" ) );
			// items_of maps the names back to items in the same order.
			var items = filter.items_of( counted );
			Assert.Equal( counted, items.Select( p => p.extra.full_name ) );
			foreach ( var p in items )
				p.is_deleted_from_photawe = true;
			filter.force_reapply();
			Assert.Empty( filter.filtered_ctrl_items );
			// Items marked deleted leave both the selection and the per-folder list.
			Assert.Empty( filter.get_filtered_items_for_folder( folder( @"root/a" ) ) );
		}

		[Fact]
		public void folder_tree_is_saved_to_json_and_loaded_back_with_its_view_state()
		{
			make_tree();
			searcher_.search_single_folder( folder( "root" ) );
			var photos = my_photos();
			var root = photos.children.Single();
			photos.root.add_child_dummy( "My Albums" );
			photos.select_multi_folders = true;
			root.is_expanded = true;
			root.children[0].is_checked = true;
			root.children[1].is_ignored = true;
			// The checks, expansion and ignore above mark the tree as changed.
			Assert.True( photos.any_change );
			var json = photos.root.to_json();
			// Malformed json makes from_json throw rather than return a tree.
			Assert.ThrowsAny<Exception>( () => observable_folder_node.from_json( "{ not json" ) );

			// next run: the searcher's tree comes from the saved one (a folder gone since is left out), then the view state by id
			pic( @"root/a/later.png" );
			// c is removed and a gains a picture before the next load.
			Directory.Delete( Path.Combine( dir_, @"root/c" ), true );
			searcher_.clear();
			var former = observable_folder_node.from_json( json );
			var loaded = new ManualResetEventSlim();
			// With false the load completes before the call returns, so the callback has already
			// run.
			searcher_.from_observable_node_tree( former, () => loaded.Set(), false );
			Assert.True( loaded.IsSet );
			var photos2 = my_photos();
			// View state is copied by unique_id; nodes without a match in the new tree are
			// skipped.
			former.walk( n => photos2.find_by_id( n.unique_id )?.copy_properties_from( n ) );
			var root2 = photos2.children.Single();
			Assert.True( root2.is_expanded );
			// c is gone from disk, so only a remains.
			Assert.Equal( new[] { "a" }, names( root2 ) );
			Assert.True( root2.children[0].is_checked );
			// Still 2: the saved tree is used as it is, without reading later.png.
			Assert.Equal( 2, root2.children[0].pictures_count );

			// rescanned from disk in the background
			loaded.Reset();
			// With true the folders are rescanned in the background, so later.png is found and a's
			// count becomes 3.
			searcher_.from_observable_node_tree( former, () => loaded.Set(), true );
			Assert.True( loaded.Wait( 20000 ) );
			Assert.Equal( 3, searcher_.picture_folders().children.Single().children.Single().pictures.Count );
		}

		[Fact]
		public void my_devices_and_my_shortcuts_nodes_are_built()
		{
			var devices = picture_dirs.inst.local_my_devices_dir;
			var day = new DateTime( 2026, 3, 4, 10, 0, 0 );
			foreach ( var t in new[] { day, day.AddHours( 2 ), day.AddDays( 1 ) } )
				Directory.CreateDirectory( Path.Combine( devices, "Cam (x1)", t.Ticks.ToString() ) );
			// "no id" has no "(id)" part and gets no node.
			Directory.CreateDirectory( Path.Combine( devices, "no id" ) );
			// Phone gets a node, but its subfolder name is not a tick count, so it gets no
			// children.
			Directory.CreateDirectory( Path.Combine( devices, "Phone (p2)", "not a date" ) );
			var top = observable_folder_node.create_new_root();
			var my_devices = top.add_child_link( devices );
			my_devices.dummy_name = "My Devices";
			var builder = new custom_folder_builder();
			builder.build_my_devices_nodes( my_devices );

			Assert.True( my_devices.is_visible );
			Assert.Equal( new[] { "Cam", "Phone" }, my_devices.children.Select( n => n.dummy_name ).OrderBy( n => n ) );
			var cam = my_devices.find_by_id( "dummy:Cam" );
			Assert.Equal( "x1", cam.tag );
			// Newest day first. Two syncs on the same day are numbered (1) and (2) in time order;
			// ToString("d") is the current culture's short date.
			Assert.Equal( new[] { day.AddDays( 1 ).ToString( "d" ), day.ToString( "d" ) + " (1)", day.ToString( "d" ) + " (2)" },
				cam.children.Select( n => n.dummy_name ) );
			Assert.Empty( my_devices.find_by_id( "dummy:Phone" ).children );

			// a sync adds a date folder to its device, not a second device node; a bad name gives no node
			var synced = Directory.CreateDirectory( Path.Combine( devices, "Cam (x1)", day.AddMinutes( 5 ).Ticks.ToString() ) ).FullName;
			// A third sync that day joins Cam as "(3)" instead of adding another device node.
			Assert.Equal( day.ToString( "d" ) + " (3)", builder.add_my_device_node( my_devices, synced ).dummy_name );
			Assert.Equal( 2, my_devices.children.Count );
			Assert.Null( builder.add_my_device_node( my_devices, Path.Combine( devices, "Cam (x1)", "bad" ) ) );

			var shortcut = folder( @"trips/summer" );
			// The second shortcut does not exist, so only one link node is expected.
			sett.inst.folder_shortcuts = new List<string> { shortcut, Path.Combine( dir_, "gone" ) };
			var shortcuts = top.add_child_dummy( "My Shortcuts" );
			builder.build_my_shortcuts_nodes( shortcuts );
			var link = shortcuts.children.Single();
			Assert.True( link.is_link && shortcuts.is_visible );
			Assert.Equal( shortcut, link.link_path );
			// A link is named "leaf (parent folder)".
			Assert.Equal( "summer (" + folder( "trips" ) + ")", link.dummy_name );
		}

		[Fact]
		public void albums_are_made_kept_between_runs_and_listed()
		{
			make_tree();
			var file = Path.Combine( dir_, "albums.json" );
			// The list is saved to this file, so a second albums_list on it reads the same albums
			// back.
			var list = new albums_list( file );
			list.add( album.from_folders( "Trip", new List<string> { folder( @"root/a" ), folder( @"root/c/d" ) } ) );
			var beach = album.from_files( "Beach", new[] { Path.Combine( dir_, @"root/a/x.png" ), Path.Combine( dir_, "gone.png" ) } );
			list.add( beach );
			Assert.Same( beach, list.last_added );

			var next_run = new albums_list( file );
			Assert.Equal( new[] { "Trip", "Beach" }, next_run.albums.Select( a => a.name ) );
			// From folders: a's 2 pictures plus d's 1 gives 3.
			Assert.Equal( 3, next_run.albums[0].valid_files.Count );
			// gone.png does not exist, so Beach has one valid file.
			Assert.Single( next_run.albums[1].valid_files );

			albums_list.inst.add( album.from_files( "Saved", new[] { Path.Combine( dir_, @"root/a/x.png" ) } ) );
			var model = new albums_view_model();
			Assert.Equal( "Saved (1)", model.albums.Last().name );
			// The view model lists every saved album after the two Current Folder View entries.
			Assert.Equal( albums_list.inst.albums.Count + 2, model.albums.Count );
		}
	}
}
