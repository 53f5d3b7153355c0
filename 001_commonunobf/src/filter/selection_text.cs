using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using common.picture;
using common.tags;

namespace common.filter
{
	/// <summary>
	/// Texts the toolbar's copy buttons make from the selected pictures: what a post of them carries,
	/// and filter texts that, pasted into the filter box, select them (filter reads each as alternatives).
	/// </summary>
	public static class selection_text
	{
		// their comments, a line each, then their own tags as #tags
		public static string post( IReadOnlyList<extra_info> sel )
		{
			var lines = sel.Select( e => e.comments.Trim() ).Where( c => c != "" ).Distinct().ToList();
			var tags = sel.SelectMany( e => e.tags ).Distinct( StringComparer.OrdinalIgnoreCase ).Select( t => "#" + t ).ToList();
			if( tags.Count > 0 )
				lines.Add( string.Join( " ", tags ) );
			return string.Join( Environment.NewLine, lines );
		}

		// their tags of this prefix ("person:", "pet:", "place:"), own or automatic; places also from GPS
		public static string tags( IReadOnlyList<extra_info> sel, string prefix )
		{
			var found = sel.SelectMany( e => filter.prefixed_tags( e, used_tags.inst.get_auto_tags_for_single_file( e.full_name ), prefix == "place:" ) )
				.Where( t => t.Length > prefix.Length && t.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) );
			return join( found.Select( t => prefix + filter.quote( t.Substring( prefix.Length ) ) ) );
		}

		public static string file_names( IReadOnlyList<extra_info> sel ) => join( sel.Select( e => "\"" + e.name + "\"" ) );

		public static string dates( IReadOnlyList<extra_info> sel ) =>
			join( sel.Select( e => "date:" + e.write_time.ToString( "yyyy-MM-dd", CultureInfo.InvariantCulture ) ) );

		private static string join( IEnumerable<string> parts ) => string.Join( " ", parts.Distinct( StringComparer.OrdinalIgnoreCase ) );
	}
}
