/*
 * Reorders a list of picture items in place by the criteria of a sort_type and marks where each
 * group begins. apply builds one keys record per picture, chains OrderBy/ThenBy over sort_key for
 * each criterion, breaks ties by lowercased full path, then refills the caller's list. Captions
 * from caption_of form a path per picture, and only a picture whose path differs from the previous
 * one's gets grouping_texts; the others get null. The random order comes from a per-instance seed,
 * so applying the same grouping again keeps it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using t = common.picture.sort_type.type_of_sort;

namespace common.picture
{
	/// <summary>
	/// Sorts the shown pictures by a sort_type and names their groups: one grouping level per criterion
	/// (a day for dates, a letter for names, a size class for sizes ...). A picture that starts a group at any
	/// level gets every level's caption in grouping_texts; the others get none.
	/// </summary>
	public class grouping
	{
		/// <summary>
		/// Precomputed per-picture values, so the file-system reads and hashing happen once per
		/// picture rather than in each comparison.
		/// </summary>
		private class keys
		{
			public picture_ctrl_item pic;
			public extra_info e;
			public int random;
			public int folder_count;
			public DateTime created;
		}

		// the random order stays the same for this grouping (a re-sort after a change does not reshuffle)
		private readonly int seed_ = new Random().Next();

		public void apply( List<picture_ctrl_item> pics, sort_type sort )
		{
			var criteria = sort.criteria;
			// Folders are counted case-insensitively, and the lookup below uses the same
			// lowercased key, so every picture finds its folder's entry.
			var per_folder = pics.GroupBy( p => p.extra.folder.ToLower() ).ToDictionary( g => g.Key, g => g.Count() );
			// Creation times are read from disk only when date_added is one of the criteria;
			// otherwise they stay MinValue.
			bool need_created = criteria.Any( c => c.Item1 == t.date_added );
			var all = pics.Select( p => new keys
			{
				pic = p,
				e = p.extra,
				random = new Random( seed_ ^ p.extra.full_name.ToLower().GetHashCode() ).Next(),
				folder_count = per_folder[p.extra.folder.ToLower()],
				created = need_created ? created_time( p.extra.full_name ) : DateTime.MinValue
			} ).ToList();

			IOrderedEnumerable<keys> sorted = null;
			foreach( var c in criteria )
			{
				// Each iteration captures its own c, which the lazy ordering reads only when
				// ToList runs below.
				Func<keys, IComparable> key = k => sort_key( c.Item1, k );
				if( sorted == null )
					sorted = c.Item2 ? all.OrderBy( key ) : all.OrderByDescending( key );
				else
					sorted = c.Item2 ? sorted.ThenBy( key ) : sorted.ThenByDescending( key );
			}
			// the same order every time for equal keys
			var result = ( sorted == null ? all.OrderBy( k => k.e.full_name.ToLower() ) : sorted.ThenBy( k => k.e.full_name.ToLower() ) ).ToList();

			// Random sorts but never groups, so it adds no caption level.
			var levels = criteria.Select( c => c.Item1 ).Where( c => c != t.random ).ToList();
			string prev_path = null;
			pics.Clear();
			foreach( var k in result )
			{
				pics.Add( k.pic );
				var texts = new List<Tuple<string, string>>();
				string path = "";
				foreach( var l in levels )
				{
					var caption = caption_of( l, k );
					path += "|" + caption;
					// The key joins the level name with every caption so far. With levels size
					// then rating, this gives "size|Under 500 KB" and "rating|Under 500 KB|Not
					// Rated".
					texts.Add( Tuple.Create( l + path, caption ) );
				}
				// A picture whose whole caption path equals the previous picture's gets null, so
				// only group starts carry captions.
				k.pic.grouping_texts = texts.Count > 0 && path != prev_path ? texts : null;
				prev_path = path;
			}
		}

		private static DateTime created_time( string full_name )
		{
			try
			{
				return File.GetCreationTime( full_name );
			}
			catch( Exception )
			{
				// Files whose creation time cannot be read sort as the earliest date.
				return DateTime.MinValue;
			}
		}

		private static double median_edge( extra_info e ) => ( e.picture_size.Width + e.picture_size.Height ) / 2;

		private static IComparable sort_key( t type, keys k )
		{
			var e = k.e;
			switch( type )
			{
				case t.size: return e.file_size_kb;
				case t.filename: return e.name.ToLower();
				case t.file_type: return Path.GetExtension( e.name ).ToLower();
				case t.date_added: return k.created;
				case t.recently_modified: return e.write_time;
				case t.date_taken: return e.write_time;
				case t.favorite: return e.is_favorite;
				case t.rating: return e.rating;
				case t.random: return k.random;
				case t.sort: return e.folder.ToLower();
				case t.median_edges: return median_edge( e );
				case t.singleton: return k.folder_count == 1 ? 0 : 1;
				case t.ungrouped: return e.tags.Count > 0 ? 1 : 0;
			}
			return 0;
		}

		private static string day( DateTime d ) => d.ToString( "MMMM d, yyyy", CultureInfo.InvariantCulture );

		private static string caption_of( t type, keys k )
		{
			var e = k.e;
			switch( type )
			{
				case t.size:
				{
					int kb = e.file_size_kb;
					// For example, 700 KB is not under 500 but is under 2048, which gives "500 KB
					// - 2 MB".
					return kb < 500 ? "Under 500 KB" : kb < 2048 ? "500 KB - 2 MB" : kb < 8192 ? "2 - 8 MB" : "8 MB and More";
				}
				case t.filename:
				{
					var first = e.name.Length > 0 ? char.ToUpper( e.name[0] ) : ' ';
					return char.IsLetter( first ) ? first.ToString() : "#";
				}
				case t.file_type:
				{
					var ext = Path.GetExtension( e.name ).TrimStart( '.' ).ToUpper();
					return ext == "" ? "No Type" : ext;
				}
				case t.date_added: return "Added " + day( k.created );
				case t.recently_modified: return day( e.write_time );
				case t.date_taken: return day( e.write_time );
				case t.favorite: return e.is_favorite ? "Favorites" : "Not Favorites";
				// Ratings count half stars: 7 gives "3.5 Stars" and 8 gives "4 Stars".
				case t.rating: return e.rating <= 0 ? "Not Rated" : ( e.rating / 2.0 ).ToString( "0.#", CultureInfo.InvariantCulture ) + " Stars";
				case t.sort: return Path.GetFileName( e.folder.TrimEnd( '\\', '/' ) );
				case t.median_edges:
				{
					var m = median_edge( e );
					// The 1x1 size of a picture whose header is not yet read averages to 1, which
					// gives Size Unknown.
					return m <= 1 ? "Size Unknown" : m < 1000 ? "Small Pictures" : m < 2500 ? "Medium Pictures" : "Large Pictures";
				}
				case t.singleton: return k.folder_count == 1 ? "Single Photos" : "Photos in Series";
				case t.ungrouped: return e.tags.Count > 0 ? "Tagged" : "Untagged";
			}
			return "";
		}
	}
}
