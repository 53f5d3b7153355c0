using System;
using System.Collections.Generic;
using System.Linq;

namespace common.tags
{
	/// <summary>
	/// Typed tags text split into tokens: words separated by spaces, "quoted text" kept whole, a leading "!"
	/// negates (removes). Example: `#beach !#work "my trip" person:anna`.
	/// </summary>
	public class tags_string
	{
		public tags_string( string text )
		{
			tags_ = split( text ?? "" );
		}

		private readonly List<tag> tags_;

		public IEnumerable<tag> tags => tags_;

		/// <summary>
		/// One token of the text.
		/// </summary>
		public class tag
		{
			internal tag( string text, bool negated, bool quoted )
			{
				this.text = text;
				this.negated = negated;
				this.quoted = quoted;
			}

			/// <summary>
			/// The token without "!" and quotes.
			/// </summary>
			public string text { get; }

			public bool negated { get; }

			public bool quoted { get; }

			/// <summary>
			/// The own tag, after try_convert_to_myown_tag succeeded.
			/// </summary>
			public tag_info myown { get; private set; }

			/// <summary>
			/// "#beach" or a plain word "beach" can be an own tag; quoted text and "prefix:value" cannot.
			/// </summary>
			public bool try_convert_to_myown_tag()
			{
				if( myown != null )
					return true;
				var name = own_tags.normalize( text );
				if( quoted || name == "" || name.Any( c => !( char.IsLetterOrDigit( c ) || c == '_' || c == '-' || c == '.' ) ) )
					return false;
				myown = new tag_info( "#" + name );
				return true;
			}

			public override string ToString() => ( negated ? "!" : "" ) + ( quoted ? "\"" + text + "\"" : text );
		}

		private static List<tag> split( string text )
		{
			var result = new List<tag>();
			int i = 0;
			while( i < text.Length )
			{
				if( char.IsWhiteSpace( text[i] ) )
				{
					i++;
					continue;
				}
				bool negated = false;
				if( text[i] == '!' )
				{
					negated = true;
					i++;
				}
				if( i < text.Length && text[i] == '"' )
				{
					// an unclosed quote runs to the end of the text
					int end = text.IndexOf( '"', i + 1 );
					if( end < 0 )
						end = text.Length;
					var body = text.Substring( i + 1, end - i - 1 );
					if( body.Trim() != "" )
						result.Add( new tag( body, negated, true ) );
					i = end + 1;
					continue;
				}
				int start = i;
				while( i < text.Length && !char.IsWhiteSpace( text[i] ) )
				{
					// prefix:"two words" stays one token
					if( text[i] == '"' )
					{
						int end = text.IndexOf( '"', i + 1 );
						i = end < 0 ? text.Length : end;
					}
					i++;
				}
				if( i > text.Length )
					i = text.Length;
				if( i > start )
					result.Add( new tag( text.Substring( start, i - start ), negated, false ) );
			}
			return result;
		}
	}
}
