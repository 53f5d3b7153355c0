using System;
using System.Collections.Generic;
using System.Linq;

namespace common.tags
{
	/// <summary>
	/// The user's own tags of one picture (type of extra_info.tag). Immutable: + and - give a new set.
	/// Names are kept without "#", sorted, compared ignoring case.
	/// </summary>
	public class own_tags
	{
		private readonly List<string> names_;

		public own_tags() : this( new string[0] )
		{
		}

		internal own_tags( IEnumerable<string> names )
		{
			names_ = names.Select( normalize ).Where( n => n != "" ).Distinct( StringComparer.OrdinalIgnoreCase )
				.OrderBy( n => n, StringComparer.OrdinalIgnoreCase ).ToList();
			// every tag a picture gets becomes known for autocomplete
			if( names_.Count > 0 )
				used_tags.inst.add_myown_tags( names_ );
		}

		/// <summary>
		/// Own tags typed as text ("#a b !c"): every token that can be an own tag, negated ones left out.
		/// </summary>
		public static own_tags parse( string text )
		{
			var tokens = new tags_string( text ).tags.Where( t => !t.negated && t.try_convert_to_myown_tag() );
			return new own_tags( tokens.Select( t => t.myown.tag_string ) );
		}

		/// <summary>
		/// Names without "#".
		/// </summary>
		public IReadOnlyList<string> names => names_;

		public static own_tags operator +( own_tags s, string tag )
		{
			var n = normalize( tag );
			return new own_tags( ( s?.names_ ?? new List<string>() ).Concat( new[] { n } ) );
		}

		public static own_tags operator -( own_tags s, string tag )
		{
			var n = normalize( tag );
			return new own_tags( ( s?.names_ ?? new List<string>() ).Where( x => !string.Equals( x, n, StringComparison.OrdinalIgnoreCase ) ) );
		}

		internal static string normalize( string tag )
		{
			return ( tag ?? "" ).Trim().TrimStart( '#' ).Trim();
		}
	}
}
