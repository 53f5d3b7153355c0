/*
 * Checks filtering, sorting with grouping, tags and selection texts on four pictures that the
 * constructor writes before every test. The constructor makes zero-filled files with chosen sizes
 * and modified times, has folder_pictures_searcher scan the folder, and copies the found folders
 * into a checked tree. It hands that tree to an applied_filter on the current dispatcher. It then
 * sets ratings, favourites, typed tags and a comment through picture_settings, and automatic tags
 * through used_tags: beach_sunset is rated 8 and a favourite, city_night is rated 4, dog_park is
 * rated 6 and a favourite, and family has a comment and no rating. shown types a filter and
 * returns the names that pass, sorted by name, so the expected lists don't depend on the filter's
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using common.filter;
using common.folders;
using common.global_sett;
using common.picture;
using common.tags;
using Xunit;

namespace tests
{
	// Filter, sort/grouping and tags through the real classes: pictures found by the folder searcher,
	// shown in a checked folder tree, filtered by applied_filter.
	public class filter_tests
	{
		private readonly string dir_;
		private readonly applied_filter filter_;

		public filter_tests()
		{
			dir_ = test_env.new_folder( "filter" ).ToLower();
			// The sizes 100, 600, 3000 and 10 KB fall into the groups Under 500 KB, 500 KB - 2 MB
			// and 2 - 8 MB, and only 3000 KB counts as large. The times give the date order and
			// the date ranges the tests expect.
			add( "beach_sunset.jpg", 100, new DateTime( 2020, 5, 3, 10, 0, 0 ) );
			add( "city_night.jpg", 600, new DateTime( 2021, 1, 10, 22, 0, 0 ) );
			add( "dog_park.jpg", 3000, new DateTime( 2020, 7, 1, 9, 0, 0 ) );
			add( "family.png", 10, new DateTime( 2019, 12, 24, 18, 0, 0 ) );

			// Clearing the shared searcher first keeps folders found by other tests out of the
			// tree.
			folder_pictures_searcher.inst.clear();
			folder_pictures_searcher.inst.search_single_folder( dir_ );
			var root = observable_folder_node.create_new_root();
			var photos = root.add_child( picture_folder_node.create_new_root() );
			folder_pictures_searcher.inst.picture_folders().update_observable_collection( photos );
			// With every folder checked, all four pictures pass before any filter is typed.
			photos.check_descendants();
			filter_ = new applied_filter( Dispatcher.CurrentDispatcher ) { root = photos };

			info( "beach_sunset.jpg" ).rating = 8;
			info( "beach_sunset.jpg" ).is_favorite = true;
			info( "beach_sunset.jpg" ).tags_string = "#beach";
			info( "city_night.jpg" ).rating = 4;
			info( "dog_park.jpg" ).rating = 6;
			info( "dog_park.jpg" ).is_favorite = true;
			info( "family.png" ).comments = "xmas eve";
			// Automatic tags are keyed by dir_, a forward slash and the file name; the same form
			// is used to look them up later.
			used_tags.inst.set_auto_tags( dir_ + "/dog_park.jpg", new[] { "pet:dog" } );
			used_tags.inst.set_auto_tags( dir_ + "/family.png", new[] { "person:anna", "tree" } );
		}

		private void add( string name, int kb, DateTime time )
		{
			var path = Path.Combine( dir_, name );
			File.WriteAllBytes( path, new byte[kb * 1024] );
			File.SetLastWriteTime( path, time );
		}

		private extra_info info( string name ) => picture_settings.inst.picture_info( Path.Combine( dir_, name ) );

		private List<string> shown( string friendly )
		{
			// Setting the text is enough: the next read of filtered_ctrl_items gives the result of
			// the new filter.
			filter_.raw_filter.friendly_filter_string = friendly;
			return names( filter_.filtered_ctrl_items );
		}

		private static List<string> names( IEnumerable<picture_ctrl_item> pics ) => pics.Select( p => p.extra.name ).OrderBy( n => n ).ToList();

		[Fact]
		public void typed_filter_keeps_matching_pictures_clear_brings_all_back_and_other_filter_is_counted()
		{
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );
			Assert.Equal( new[] { "beach_sunset.jpg" }, shown( "#beach" ) );
			Assert.Equal( new[] { "city_night.jpg" }, shown( "night" ) );
			// rating:6 keeps ratings of 6 and up: 8 and 6 pass, while 4 and the unrated family
			// don't.
			Assert.Equal( new[] { "beach_sunset.jpg", "dog_park.jpg" }, shown( "rating:6" ) );
			// The range holds dog_park (2020-07-01) and city_night (2021-01-10), taken from the
			// modified times the constructor set.
			Assert.Equal( new[] { "city_night.jpg", "dog_park.jpg" }, shown( "date:2020-06-01..2021-12-31" ) );
			// The criteria combine. Rating 5 or more keeps beach_sunset and dog_park, date:2020
			// keeps both, and !sunset then drops beach_sunset, leaving dog_park.
			Assert.Equal( new[] { "dog_park.jpg" }, shown( "rating:5 date:2020 !sunset" ) );
			Assert.Equal( new[] { "family.png" }, shown( "comment:xmas" ) );
			Assert.Equal( "Filter: comment:xmas", filter_.tooltip() );

			filter_.raw_filter.clear();
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );
			Assert.Equal( "No Filter", filter_.tooltip() );
			Assert.Equal( 4, filter_.all_item_count );

			// counted without being applied
			Assert.Equal( 2, filter_.get_filtered_count_for_other_filter( new filter { only_heart = true } ) );
			Assert.Equal( 1, filter_.get_filtered_count_for_other_filter( new filter { file_size = filter.file_size_type.large } ) );
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );
			// .Date drops the hours: family at 18:00 on 2019-12-24 is the oldest picture and
			// city_night on 2021-01-10 the newest.
			Assert.Equal( new DateTime( 2019, 12, 24 ), filter_.min_max_timewise_pic().min.Date );
			Assert.Equal( new DateTime( 2021, 1, 10 ), filter_.min_max_timewise_pic().max.Date );

			// a typed hidden: criterion lasts as long as its text; without one, and after clear, the setting decides
			info( "city_night.jpg" ).is_hidden = true;
			sett.inst.show_hidden_photos = false;
			Assert.Equal( new[] { "city_night.jpg" }, shown( "hidden:only" ) );
			// 3 is the four pictures less the hidden city_night, since the setting is off and no
			// hidden: criterion is typed.
			Assert.Equal( 3, shown( "" ).Count );
			sett.inst.show_hidden_photos = true;
			// hidden:no hides city_night even though the setting now shows hidden pictures.
			Assert.Equal( 3, shown( "hidden:no" ).Count );
			filter_.raw_filter.clear();
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );
			// The setting is put back to false, the value this part started from.
			sett.inst.show_hidden_photos = false;
		}

		[Fact]
		public void filter_window_apply_keeps_what_it_does_not_edit_and_typed_criteria_win()
		{
			// The starting filter has a typed rating and important:yes, plus only_selection, which
			// is set outside the text.
			shown( "rating:6 important:yes" );
			filter_.raw_filter.only_selection = true;
			var window = new brinorix.filter_ui.filter_view_model();
			window.set_filter( filter_ );
			window.tags_filter_string = "#beach rating:8";
			window.apply();
			// The window's text replaces the tags and the rating, while important:yes and
			// only_selection, which the window doesn't edit, survive apply.
			Assert.Equal( "#beach rating:8 important:yes", filter_.raw_filter.friendly_filter_string );
			Assert.True( filter_.raw_filter.show_only_important );
			Assert.True( filter_.raw_filter.only_selection );

			// several dates stay as they are when no date is edited; a typed date replaces them
			shown( "date:2019-12-24 date:2020-07-01" );
			window.set_filter( filter_ );
			window.apply();
			Assert.Equal( "date:2019-12-24 date:2020-07-01", filter_.raw_filter.friendly_filter_string );
			window.set_filter( filter_ );
			window.tags_filter_string = "date:2021";
			window.apply();
			// A typed year is written back as the range over the whole year.
			Assert.Equal( "date:2021-01-01..2021-12-31", filter_.raw_filter.friendly_filter_string );
		}

		[Fact]
		public void friendly_string_parses_into_criteria_and_formats_back()
		{
			var f = new filter();
			// date:2020-05 becomes all of May, the 1st to the 31st. hidden:only sets
			// show_hidden_files. res:any is a valid criterion, so nothing is ignored.
			f.friendly_filter_string = "#beach \"sun set\" rating:4-8 date:2020-05 heart:yes size:small res:any hidden:only pinned:yes";
			Assert.Equal( "#beach \"sun set\"", f.tags_filter_string );
			Assert.Equal( 4, f.rating_min );
			Assert.Equal( 8, f.rating_max );
			Assert.Equal( new DateTime( 2020, 5, 1 ), f.min_date_time );
			Assert.Equal( new DateTime( 2020, 5, 31 ), f.max_date_time );
			Assert.True( f.only_heart );
			Assert.Equal( filter.file_size_type.small, f.file_size );
			Assert.True( f.show_hidden_files );
			Assert.Empty( f.ignored_tokens );

			// criteria set one by one are written as the one-line text, which parses back the same
			var g = new filter { rating_min = 3, only_heart = false, min_date_time = new DateTime( 2021, 2, 1 ), tags_filter_string = "cat" };
			// A minimum date with no maximum is written with a trailing "..", and it parses back
			// with max_date_time at DateTime.MaxValue.
			Assert.Equal( "cat rating:3 heart:no date:2021-02-01..", g.friendly_filter_string );
			var h = new filter();
			h.friendly_filter_string = g.friendly_filter_string;
			Assert.Equal( 3, h.rating_min );
			Assert.Equal( DateTime.MaxValue, h.max_date_time );
			Assert.False( h.only_heart );

			// the tokenizer: quotes keep spaces, "!" negates, only words can become own tags
			var tokens = new tags_string( "!#a \"b c\" person:x d" ).tags.ToList();
			Assert.Equal( new[] { "#a", "b c", "person:x", "d" }, tokens.Select( t => t.text ) );
			Assert.True( tokens[0].negated );
			// #a and d convert, and a bare word gains a "#"; the quoted "b c" and the
			// kind-prefixed person:x don't convert.
			Assert.Equal( new[] { true, false, false, true }, tokens.Select( t => t.try_convert_to_myown_tag() ) );
			Assert.Equal( "#d", tokens[3].myown.tag_string );
		}

		[Fact]
		public void empty_or_malformed_filter_string_matches_everything_and_is_reported()
		{
			shown( "" );
			Assert.True( filter_.raw_filter.matches_everything() );
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );

			// half-typed or wrong criteria are ignored, kept as typed, and named in the tooltip
			Assert.Equal( 4, shown( "rating: rating:11 date:2020-13 heart:maybe !size:small" ).Count );
			Assert.True( filter_.raw_filter.matches_everything() );
			Assert.Equal( 5, filter_.raw_filter.ignored_tokens.Count );
			Assert.Equal( "rating: rating:11 date:2020-13 heart:maybe !size:small", filter_.raw_filter.friendly_filter_string );
			Assert.Contains( "ignored", filter_.tooltip() );

			// an unclosed quote runs to the end
			Assert.Equal( new[] { "beach_sunset.jpg" }, shown( "\"beach" ) );

			// the same text again needs no new pass
			Assert.False( filter_.raw_filter.needs_reapply );
			filter_.raw_filter.friendly_filter_string = "\"beach";
			Assert.False( filter_.raw_filter.needs_reapply );
			// force_reapply sets the flag even though the text is unchanged.
			filter_.force_reapply();
			Assert.True( filter_.raw_filter.needs_reapply );
		}

		[Fact]
		public void item_selection_is_raised_by_the_filter_and_only_selection_keeps_it()
		{
			var raised = new List<string>();
			// The filter raises each item's selection change as its own PropertyChanged, one event
			// per change, in the order the changes were made.
			filter_.PropertyChanged += ( s, e ) => raised.Add( e.PropertyName );
			var items = filter_.filtered_ctrl_items;
			items.First( p => p.extra.name == "family.png" ).is_multi_selected = true;
			items.First( p => p.extra.name == "city_night.jpg" ).is_multi_selected = true;
			items.First( p => p.extra.name == "dog_park.jpg" ).is_selected = true;
			Assert.Equal( new[] { "is_multi_selected", "is_multi_selected", "is_selected" }, raised );

			filter_.raw_filter.only_selection = true;
			// the positioner clears the selection before the pass; what was selected stays shown
			foreach( var p in items )
				p.is_multi_selected = false;
			// Only the multi-selected city_night and family remain; dog_park, which had only
			// is_selected, isn't part of the kept selection.
			Assert.Equal( new[] { "city_night.jpg", "family.png" }, names( filter_.filtered_ctrl_items ) );
		}

		[Fact]
		public void the_a_key_shows_only_favourites_then_everything_again()
		{
			filter_.raw_filter.toggle_only_heart();
			Assert.Equal( new[] { "beach_sunset.jpg", "dog_park.jpg" }, names( filter_.filtered_ctrl_items ) );
			filter_.raw_filter.toggle_only_heart();
			Assert.Equal( 4, filter_.filtered_ctrl_items.Count );
		}

		[Fact]
		public void a_pin_is_raised_by_the_filter_and_counted_for_the_toolbar_badge()
		{
			var raised = new List<string>();
			var item = filter_.filtered_ctrl_items.First( p => p.extra.name == "family.png" );
			filter_.PropertyChanged += ( s, e ) => raised.Add( e.PropertyName );
			item.is_pinned = true;
			Assert.Equal( new[] { "is_pinned" }, raised );
			// The pin is stored in picture_settings, so its count sees it; unpin_all leaves none
			// pinned for later tests.
			Assert.Equal( 1, picture_settings.inst.pinned_count() );
			picture_settings.inst.unpin_all();
			Assert.Equal( 0, picture_settings.inst.pinned_count() );
		}

		/// <summary>
		/// Sorts a copy of the filtered items in place with grouping.apply and returns the names in
		/// the new order; pics hands the sorted items, with their grouping captions, back to the
		/// caller. In all_sorted_by, a criterion's number gives its place by size, 1 first and 2
		/// second, and a negative number sorts it descending.
		/// </summary>
		private List<string> sorted( Dictionary<sort_type.type_of_sort, int> by, out List<picture_ctrl_item> pics )
		{
			var sort = new sort_type { all_sorted_by = by };
			pics = filter_.filtered_ctrl_items.ToList();
			new grouping().apply( pics, sort );
			return pics.Select( p => p.extra.name ).ToList();
		}

		[Fact]
		public void sorting_by_criteria_in_priority_order_and_grouping_names_the_groups()
		{
			var s = sort_type.type_of_sort.filename;
			List<picture_ctrl_item> pics;
			// Oldest first, in the order of the modified times the constructor set.
			Assert.Equal( new[] { "family.png", "beach_sunset.jpg", "dog_park.jpg", "city_night.jpg" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { sort_type.type_of_sort.date_taken, 1 } }, out pics ) );
			Assert.Equal( "December 24, 2019", pics[0].grouping_texts[0].Item2 );
			Assert.Equal( new[] { "city_night.jpg", "dog_park.jpg", "beach_sunset.jpg", "family.png" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { sort_type.type_of_sort.recently_modified, -1 } }, out pics ) );
			// File name descending puts the names in reverse alphabetical order.
			Assert.Equal( new[] { "family.png", "dog_park.jpg", "city_night.jpg", "beach_sunset.jpg" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { s, -1 } }, out pics ) );
			Assert.Equal( new[] { "family.png", "beach_sunset.jpg", "city_night.jpg", "dog_park.jpg" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { sort_type.type_of_sort.size, 1 } }, out pics ) );
			// 10 and 100 KB share the first group, so four pictures get only three captions;
			// has_grouping marks the first picture of each group.
			Assert.Equal( new[] { "Under 500 KB", "500 KB - 2 MB", "2 - 8 MB" },
				pics.Where( p => p.has_grouping ).Select( p => p.grouping_texts[0].Item2 ) );
			Assert.Equal( new[] { "beach_sunset.jpg", "dog_park.jpg", "city_night.jpg", "family.png" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { sort_type.type_of_sort.rating, -1 } }, out pics ) );
			// A rating of 8 is captioned 4 Stars, so stars are half the rating; unrated family
			// comes last as Not Rated.
			Assert.Equal( "4 Stars", pics[0].grouping_texts[0].Item2 );
			Assert.Equal( "Not Rated", pics[3].grouping_texts[0].Item2 );

			// favourites first, then by name: two grouping levels, the second starts again under each first
			Assert.Equal( new[] { "beach_sunset.jpg", "dog_park.jpg", "city_night.jpg", "family.png" },
				sorted( new Dictionary<sort_type.type_of_sort, int> { { s, 2 }, { sort_type.type_of_sort.favorite, -1 } }, out pics ) );
			// Favourites sort first because favorite has place 1 and file name place 2. The second
			// level is captioned by first letter: B under Favorites, and C again under Not
			// Favorites.
			Assert.Equal( new[] { "Favorites", "B" }, pics[0].grouping_texts.Select( g => g.Item2 ) );
			Assert.Equal( new[] { "Not Favorites", "C" }, pics[2].grouping_texts.Select( g => g.Item2 ) );
			Assert.NotEqual( pics[0].grouping_texts[1].Item1, pics[2].grouping_texts[1].Item1 );

			// the same group continues without a caption
			sorted( new Dictionary<sort_type.type_of_sort, int> { { sort_type.type_of_sort.favorite, -1 } }, out pics );
			// beach_sunset starts Favorites and dog_park continues it; city_night starts Not
			// Favorites and family continues it.
			Assert.Equal( new[] { true, false, true, false }, pics.Select( p => p.has_grouping ) );

			var sort = new sort_type();
			// A new sort_type sorts by newest modified first, at place 1.
			Assert.Equal( -1, sort.get_sorted_by_index( sort_type.type_of_sort.recently_modified ) );
			Assert.Equal( "Sorted by: Newest Modified First", sort.tooltip() );
			sort.all_sorted_by = new Dictionary<sort_type.type_of_sort, int> { { s, 2 }, { sort_type.type_of_sort.rating, -1 } };
			// A criterion missing from the dictionary reports 0.
			Assert.Equal( 0, sort.get_sorted_by_index( sort_type.type_of_sort.recently_modified ) );
			// The tooltip lists criteria by place: rating (-1) before file name (2).
			Assert.Equal( "Sorted by: Highest Rated First, then File Name A-Z", sort.tooltip() );
		}

		[Fact]
		public void typed_tags_are_stored_offered_for_autocomplete_and_found_by_the_filter()
		{
			var pics = filter_.filtered_ctrl_items.Where( p => p.extra.name != "family.png" ).ToList();
			// as the details panel does for a multi-selection: "#a" adds, "!#a" removes
			var text = used_tags.inst.to_tags_string( "#trip2020 !#beach" );
			foreach( var tag in text.tags )
				if( tag.try_convert_to_myown_tag() )
					foreach( var p in pics )
						if( tag.negated )
							p.extra.tag -= tag.myown.tag_string;
						else
							p.extra.tag += tag.myown.tag_string;

			Assert.Contains( "#trip2020", used_tags.inst.all_autocomplete_myown_tags );
			// beach_sunset lost #beach, so #trip2020 is the only typed tag that all three pictures
			// share.
			Assert.Equal( new[] { "#trip2020" }, used_tags.inst.get_common_myown_tags( pics ) );
			// Item1 is the tag without its "#", and Item2 is the number of pictures carrying it,
			// here 3.
			Assert.Equal( 3, used_tags.inst.get_myown_tags( pics ).Single( t => t.Item1 == "trip2020" ).Item2 );
			Assert.Equal( "#", used_tags.inst.edit_myown_tags_suffix( "" ) );
			// The suffix to append for typing a new tag: "#" on empty text, a space and "#" after
			// existing tags.
			Assert.Equal( " #", used_tags.inst.edit_myown_tags_suffix( "#trip2020" ) );
			var saved = Path.Combine( test_env.local_app_data, "phot-awe", "used_tags.json" );
			// The tag is already saved to used_tags.json under the test's local application data.
			Assert.Contains( "trip2020", File.ReadAllText( saved ) );

			// Tag edits don't change the filter text, so the filter is forced to run again before
			// the next checks.
			filter_.force_reapply();
			Assert.Equal( new[] { "beach_sunset.jpg", "city_night.jpg", "dog_park.jpg" }, shown( "#trip2020" ) );
			Assert.Empty( shown( "#beach" ) );
			Assert.Contains( "#trip2020", filter_.autocomplete_tags_for_all_items );
			Assert.Contains( "pet:dog", filter_.autocomplete_tags_for_all_items );

			// automatic tags: "person:" alone narrows to pictures with any person
			Assert.Equal( new[] { "family.png" }, shown( "person:" ) );
			Assert.Equal( new[] { "dog_park.jpg" }, shown( "pet:dog" ) );
			Assert.Equal( new[] { "family.png" }, shown( "tree" ) );
			Assert.Contains( used_tags.inst.all_auto_tags, t => t.Item1.tag_string == "pet:dog" && t.Item2 >= 1 );
			Assert.Equal( new[] { "person:anna", "tree" },
				used_tags.inst.get_auto_tags_for_files( new List<string> { dir_ + "/family.png" } ).Select( t => t.Item1.tag_string ).OrderBy( t => t ) );
		}

		[Fact]
		public void each_text_the_select_buttons_copy_selects_the_selection_in_the_filter_box()
		{
			used_tags.inst.set_auto_tags( dir_ + "/city_night.jpg", new[] { "person:bob", "place:New York" } );
			var sel = new[] { "city_night.jpg", "family.png" }.Select( info ).ToList();
			var both = new[] { "city_night.jpg", "family.png" };
			// Tags of the given kind are collected in selection order, city_night's before
			// family's.
			Assert.Equal( "person:bob person:anna", selection_text.tags( sel, "person:" ) );
			Assert.Equal( both, shown( selection_text.tags( sel, "person:" ) ) );
			Assert.Equal( both, shown( selection_text.file_names( sel ) ) );
			Assert.Equal( both, shown( selection_text.dates( sel ) ) );
			// A value containing a space is quoted after the kind prefix.
			Assert.Equal( "place:\"New York\"", selection_text.tags( sel, "place:" ) );
			Assert.Equal( new[] { "city_night.jpg" }, shown( selection_text.tags( sel, "place:" ) ) );
			// A kind that no selected picture has gives the empty string.
			Assert.Equal( "", selection_text.tags( sel, "pet:" ) );

			// alternatives of one kind, kinds together: all must hold; several dates are written back
			Assert.Equal( new[] { "family.png" }, shown( "person:anna person:bob date:2019-12-24 date:2020-05-03" ) );
			filter_.raw_filter.only_pinned = true;
			// Setting only_pinned appends pinned:yes after the typed criteria.
			Assert.Equal( "person:anna person:bob date:2019-12-24 date:2020-05-03 pinned:yes", filter_.raw_filter.friendly_filter_string );
		}

		[Fact]
		public void post_text_carries_the_selections_comments_and_tags()
		{
			info( "family.png" ).tags_string = "#xmas #family";
			var sel = new[] { "beach_sunset.jpg", "family.png", "dog_park.jpg" }.Select( info ).ToList();
			// The comment comes first, then each selected picture's typed tags once, in
			// alphabetical order: #beach from beach_sunset, #family and #xmas from family.
			// dog_park's automatic pet:dog tag is left out.
			Assert.Equal( "xmas eve" + Environment.NewLine + "#beach #family #xmas", selection_text.post( sel ) );
		}
	}
}
