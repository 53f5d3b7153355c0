using System;
using System.Collections.Generic;
using System.Linq;

namespace common.picture
{
	/// <summary>
	/// A sort by several criteria, kept as signed ranks: 0 unused, |n| the priority (1 first), + ascending,
	/// - descending. The default is newest modified first.
	/// </summary>
	public class sort_type
	{
		// declaration order = the order the sort window lists unused criteria; other stays last
		public enum type_of_sort
		{
			size,
			filename,
			file_type,
			date_added,
			recently_modified,
			favorite,
			rating,
			random,
			// the folder (group) of the picture
			sort,
			// picture size: the median of its edges (their mean)
			median_edges,
			// alone in its folder
			singleton,
			// without own tags
			ungrouped,
			date_taken,
			other
		}

		private Dictionary<type_of_sort, int> ranks_ = new Dictionary<type_of_sort, int> { { type_of_sort.recently_modified, -1 } };

		public int get_sorted_by_index( type_of_sort t )
		{
			lock( this )
				return ranks_.TryGetValue( t, out var r ) ? r : 0;
		}

		/// <summary>
		/// Replaces every rank; a missing criterion is unused.
		/// </summary>
		public Dictionary<type_of_sort, int> all_sorted_by
		{
			set
			{
				lock( this )
					ranks_ = value.Where( r => r.Value != 0 && r.Key != type_of_sort.other ).ToDictionary( r => r.Key, r => r.Value );
			}
		}

		/// <summary>
		/// The used criteria, first priority first, with their direction.
		/// </summary>
		public IReadOnlyList<Tuple<type_of_sort, bool>> criteria
		{
			get
			{
				lock( this )
					return ranks_.OrderBy( r => Math.Abs( r.Value ) ).Select( r => Tuple.Create( r.Key, r.Value > 0 ) ).ToList();
			}
		}

		public string tooltip()
		{
			var c = criteria;
			if( c.Count < 1 )
				return "Default Sorting";
			return "Sorted by: " + string.Join( ", then ", c.Select( x => x.Item2 ? ascending_text( x.Item1 ) : descending_text( x.Item1 ) ) );
		}

		public static string ascending_text( type_of_sort t )
		{
			switch( t )
			{
				case type_of_sort.size: return "Smallest Files First";
				case type_of_sort.filename: return "File Name A-Z";
				case type_of_sort.file_type: return "File Type A-Z";
				case type_of_sort.date_added: return "Oldest Added First";
				case type_of_sort.recently_modified: return "Oldest Modified First";
				case type_of_sort.favorite: return "Favorites Last";
				case type_of_sort.rating: return "Lowest Rated First";
				case type_of_sort.random: return "Random";
				case type_of_sort.sort: return "Folder A-Z";
				case type_of_sort.median_edges: return "Smallest Pictures First";
				case type_of_sort.singleton: return "Single Photos (in Folder) First";
				case type_of_sort.ungrouped: return "Untagged First";
				case type_of_sort.date_taken: return "Oldest Taken First";
			}
			return "";
		}

		public static string descending_text( type_of_sort t )
		{
			switch( t )
			{
				case type_of_sort.size: return "Largest Files First";
				case type_of_sort.filename: return "File Name Z-A";
				case type_of_sort.file_type: return "File Type Z-A";
				case type_of_sort.date_added: return "Newest Added First";
				case type_of_sort.recently_modified: return "Newest Modified First";
				case type_of_sort.favorite: return "Favorites First";
				case type_of_sort.rating: return "Highest Rated First";
				case type_of_sort.random: return "Random (Reversed)";
				case type_of_sort.sort: return "Folder Z-A";
				case type_of_sort.median_edges: return "Largest Pictures First";
				case type_of_sort.singleton: return "Single Photos (in Folder) Last";
				case type_of_sort.ungrouped: return "Untagged Last";
				case type_of_sort.date_taken: return "Newest Taken First";
			}
			return "";
		}
	}
}
