using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using common.global_sett;
using common.picture;
using common.tags;

namespace common.filter
{
	/// <summary>
	/// The filter criteria; a new filter matches everything. The one-line friendly string the user types:
	///   words                 file name, own or automatic tag contains the word ("!word" = does not)
	///   #tag                  has this own tag        "file name"   file name contains the text
	///   person:anna pet: place:paris (any other prefix:)   has an own or automatic tag starting so (place: also
	///                         the place of its GPS position); place:"new york" for names with spaces
	///   rating:8  rating:4-6  (0..10; one number = at least)
	///   date:2020  date:2020-05  date:2020-05-03  date:2020-01-01..2020-06-30 (either side may be left out)
	///   heart: tagged: commented: important: pinned: yes|no   hidden:yes|no|only
	///   comment:"text"   size:small|medium|large|huge (file)   res:small|medium|large|huge (pixels)
	/// Tokens with a known prefix and a bad value are ignored (they match everything) and kept as typed.
	/// Alternatives: quoted file names, words of one prefix and several date: criteria match when any of them does.
	/// </summary>
	public class filter
	{
		// file size in KB: small < 500, medium < 2 MB, large < 8 MB, huge from 8 MB
		public enum file_size_type { any, small, medium, large, huge }

		// pixels: small < 1 MP, medium < 4 MP, large < 12 MP, huge from 12 MP
		public enum picture_size_type { any, small, medium, large, huge }

		public const int MAX_RATING = 10;
		// rated at least this high counts as important (besides favourites)
		private const int IMPORTANT_RATING = 8;

		private string tags_filter_string_ = "";
		private bool? has_tags_;
		private string comments_ = "";
		private bool? has_comments_;
		private int rating_min_;
		private int rating_max_ = MAX_RATING;
		private bool? only_heart_;
		private bool only_selection_;
		private bool? show_hidden_files_;
		private DateTime min_date_time_ = DateTime.MinValue;
		private DateTime max_date_time_ = DateTime.MaxValue;
		// the spans of several date: criteria (min/max_date_time span them all); fewer than two: unused
		private List<Tuple<DateTime, DateTime>> date_ranges_ = new List<Tuple<DateTime, DateTime>>();
		private file_size_type file_size_;
		private picture_size_type picture_size_;
		private bool show_only_important_;
		private bool only_pinned_;
		private HashSet<string> match_guids_ = new HashSet<string>();
		private HashSet<string> force_guids_ = new HashSet<string>();
		// malformed tokens of the last friendly string, kept as typed
		private List<string> ignored_ = new List<string>();
		// the friendly text as typed, until a criterion is changed another way
		private string friendly_text_;

		/// <summary>
		/// Criteria changed since the last filter pass.
		/// </summary>
		public bool needs_reapply { get; internal set; }

		private bool change<T>( ref T field, T value )
		{
			if( EqualityComparer<T>.Default.Equals( field, value ) )
				return false;
			field = value;
			friendly_text_ = null;
			needs_reapply = true;
			return true;
		}

		public string tags_filter_string { get => tags_filter_string_; set => change( ref tags_filter_string_, value ?? "" ); }
		public bool? has_tags { get => has_tags_; set => change( ref has_tags_, value ); }
		public string comments { get => comments_; set => change( ref comments_, value ?? "" ); }
		public bool? has_comments { get => has_comments_; set => change( ref has_comments_, value ); }
		public int rating_min { get => rating_min_; set => change( ref rating_min_, value ); }
		public int rating_max { get => rating_max_; set => change( ref rating_max_, value ); }
		public bool? only_heart { get => only_heart_; set => change( ref only_heart_, value ); }
		// the A key: favourites only, then no heart criterion again
		public void toggle_only_heart() => only_heart = only_heart_ == true ? (bool?)null : true;
		public bool only_selection { get => only_selection_; set => change( ref only_selection_, value ); }
		// null = hidden pictures too, false = no hidden pictures, true = hidden pictures only
		public bool? show_hidden_files { get => show_hidden_files_; set => change( ref show_hidden_files_, value ); }
		public DateTime min_date_time { get => min_date_time_; set { if( change( ref min_date_time_, value ) ) date_ranges_ = new List<Tuple<DateTime, DateTime>>(); } }
		public DateTime max_date_time { get => max_date_time_; set { if( change( ref max_date_time_, value ) ) date_ranges_ = new List<Tuple<DateTime, DateTime>>(); } }
		public file_size_type file_size { get => file_size_; set => change( ref file_size_, value ); }
		public picture_size_type picture_size { get => picture_size_; set => change( ref picture_size_, value ); }
		public bool show_only_important { get => show_only_important_; set => change( ref show_only_important_, value ); }
		public bool only_pinned { get => only_pinned_; set => change( ref only_pinned_, value ); }

		/// <summary>
		/// Malformed tokens of the friendly string (ignored).
		/// </summary>
		public IReadOnlyList<string> ignored_tokens => ignored_;

		/// <summary>
		/// Only these cache guids (the map's selection); an empty list lifts it.
		/// </summary>
		public void match_guids( List<string> guids )
		{
			match_guids_ = new HashSet<string>( guids ?? new List<string>() );
			needs_reapply = true;
		}

		/// <summary>
		/// These cache guids are shown whatever the other criteria say (new effect copies); empty clears.
		/// </summary>
		public void force_guids( List<string> guids )
		{
			force_guids_ = new HashSet<string>( guids ?? new List<string>() );
			needs_reapply = true;
		}

		public void copy_from( filter other )
		{
			tags_filter_string_ = other.tags_filter_string_;
			has_tags_ = other.has_tags_;
			comments_ = other.comments_;
			has_comments_ = other.has_comments_;
			rating_min_ = other.rating_min_;
			rating_max_ = other.rating_max_;
			only_heart_ = other.only_heart_;
			only_selection_ = other.only_selection_;
			show_hidden_files_ = other.show_hidden_files_;
			copy_dates_from( other );
			file_size_ = other.file_size_;
			picture_size_ = other.picture_size_;
			show_only_important_ = other.show_only_important_;
			only_pinned_ = other.only_pinned_;
			match_guids_ = new HashSet<string>( other.match_guids_ );
			force_guids_ = new HashSet<string>( other.force_guids_ );
			ignored_ = other.ignored_.ToList();
			friendly_text_ = other.friendly_text_;
			needs_reapply = true;
		}

		/// <summary>
		/// The date criteria of other, several dates as they are.
		/// </summary>
		public void copy_dates_from( filter other )
		{
			min_date_time_ = other.min_date_time_;
			max_date_time_ = other.max_date_time_;
			date_ranges_ = other.date_ranges_.ToList();
			friendly_text_ = null;
			needs_reapply = true;
		}

		/// <summary>
		/// Back to matching everything. Leaving out hidden pictures is a setting (sett.show_hidden_photos),
		/// so they are left in or out as it says.
		/// </summary>
		public void clear()
		{
			copy_from( new filter() );
			show_hidden_files_ = hidden_by_setting;
		}

		// hidden pictures left in (null) or out (false), as sett.show_hidden_photos says
		private static bool? hidden_by_setting => sett.inst.show_hidden_photos ? null : (bool?) false;

		/// <summary>
		/// No criterion restricts (leaving out hidden pictures, a setting, does not count).
		/// </summary>
		public bool matches_everything()
		{
			return tags_filter_string_.Trim() == "" && has_tags_ == null && comments_.Trim() == "" && has_comments_ == null
				&& rating_min_ <= 0 && rating_max_ >= MAX_RATING && only_heart_ == null && !only_selection_
				&& show_hidden_files_ != true && min_date_time_ == DateTime.MinValue && max_date_time_ == DateTime.MaxValue
				&& file_size_ == file_size_type.any && picture_size_ == picture_size_type.any
				&& !show_only_important_ && !only_pinned_ && match_guids_.Count == 0;
		}

		/// <summary>
		/// The one-line filter: the setter parses it into the criteria, the getter writes them back.
		/// </summary>
		public string friendly_filter_string
		{
			get => friendly_text_ ?? format();
			set
			{
				var before = format();
				parse( value ?? "" );
				if( format() != before )
					needs_reapply = true;
				friendly_text_ = value ?? "";
			}
		}

		/// <summary>
		/// The criteria written back in their own form (a typed text's repeated or overridden criteria gone).
		/// </summary>
		public string formatted_filter_string => format();

		private static string yes_no( bool? b ) => b == true ? "yes" : "no";

		internal static string quote( string s ) => s.Contains( " " ) ? "\"" + s + "\"" : s;

		private string format()
		{
			var parts = new List<string>();
			if( tags_filter_string_.Trim() != "" )
				parts.Add( tags_filter_string_.Trim() );
			if( comments_.Trim() != "" )
				parts.Add( "comment:" + quote( comments_.Trim() ) );
			if( has_tags_ != null )
				parts.Add( "tagged:" + yes_no( has_tags_ ) );
			if( has_comments_ != null )
				parts.Add( "commented:" + yes_no( has_comments_ ) );
			if( rating_min_ > 0 || rating_max_ < MAX_RATING )
				parts.Add( "rating:" + rating_min_ + ( rating_max_ < MAX_RATING ? "-" + rating_max_ : "" ) );
			if( only_heart_ != null )
				parts.Add( "heart:" + yes_no( only_heart_ ) );
			// leaving hidden pictures out or not is a setting, shown only as "hidden only" or as leaving them out against it
			if( show_hidden_files_ == true )
				parts.Add( "hidden:only" );
			else if( show_hidden_files_ == false && hidden_by_setting == null )
				parts.Add( "hidden:no" );
			string d( DateTime t ) => t.ToString( "yyyy-MM-dd", CultureInfo.InvariantCulture );
			string date( DateTime min, DateTime max ) => "date:" + ( min.Date == max.Date ? d( min )
				: ( min != DateTime.MinValue ? d( min ) : "" ) + ".." + ( max != DateTime.MaxValue ? d( max ) : "" ) );
			if( date_ranges_.Count > 1 )
				parts.AddRange( date_ranges_.Select( r => date( r.Item1, r.Item2 ) ) );
			else if( min_date_time_ != DateTime.MinValue || max_date_time_ != DateTime.MaxValue )
				parts.Add( date( min_date_time_, max_date_time_ ) );
			if( file_size_ != file_size_type.any )
				parts.Add( "size:" + file_size_ );
			if( picture_size_ != picture_size_type.any )
				parts.Add( "res:" + picture_size_ );
			if( show_only_important_ )
				parts.Add( "important:yes" );
			if( only_pinned_ )
				parts.Add( "pinned:yes" );
			parts.AddRange( ignored_ );
			return string.Join( " ", parts );
		}

		private void parse( string text )
		{
			var clean = new filter { show_hidden_files_ = hidden_by_setting };
			var words = new List<string>();
			foreach( var t in new tags_string( text ).tags )
			{
				int colon = t.quoted ? -1 : t.text.IndexOf( ':' );
				var prefix = colon > 0 ? t.text.Substring( 0, colon ).ToLower() : "";
				var value = colon > 0 ? t.text.Substring( colon + 1 ).Trim( '"' ) : "";
				if( !clean.parse_criterion( prefix, value, t.negated, out bool ok ) )
					words.Add( t.ToString() );
				else if( !ok )
					clean.ignored_.Add( t.ToString() );
			}
			clean.tags_filter_string_ = string.Join( " ", words );
			clean.match_guids_ = match_guids_;
			clean.force_guids_ = force_guids_;
			clean.only_selection_ = only_selection_;
			var needs = needs_reapply;
			copy_from( clean );
			needs_reapply = needs;
		}

		// false: not a criterion (a word); ok false: a criterion with a bad value
		private bool parse_criterion( string prefix, string value, bool negated, out bool ok )
		{
			ok = !negated;
			bool? yn = value.ToLower() == "yes" ? true : value.ToLower() == "no" ? (bool?) false : null;
			switch( prefix )
			{
				case "tagged": if( yn == null ) ok = false; else if( ok ) has_tags_ = yn; return true;
				case "commented": if( yn == null ) ok = false; else if( ok ) has_comments_ = yn; return true;
				case "heart": if( yn == null ) ok = false; else if( ok ) only_heart_ = yn; return true;
				case "important": if( yn == null ) ok = false; else if( ok ) show_only_important_ = yn == true; return true;
				case "pinned": if( yn == null ) ok = false; else if( ok ) only_pinned_ = yn == true; return true;
				case "hidden":
					if( value.ToLower() == "only" )
						yn = true;
					else if( yn == true )
						yn = null;
					else if( yn == null )
						ok = false;
					if( ok )
						show_hidden_files_ = yn;
					return true;
				case "comment":
					if( value.Trim() == "" ) ok = false; else if( ok ) comments_ = value.Trim();
					return true;
				case "rating":
					ok = ok && parse_rating( value );
					return true;
				case "date":
					ok = ok && parse_dates( value );
					return true;
				case "size":
					ok &= Enum.TryParse( value, true, out file_size_type fs ) && !int.TryParse( value, out _ );
					if( ok ) file_size_ = fs;
					return true;
				case "res":
					ok &= Enum.TryParse( value, true, out picture_size_type ps ) && !int.TryParse( value, out _ );
					if( ok ) picture_size_ = ps;
					return true;
			}
			return false;
		}

		private bool parse_rating( string value )
		{
			var p = value.Split( '-' );
			int lo = 0, hi = MAX_RATING;
			if( p.Length > 2 || !int.TryParse( p[0], out lo ) || ( p.Length == 2 && !int.TryParse( p[1], out hi ) ) )
				return false;
			if( lo < 0 || hi > MAX_RATING || lo > hi )
				return false;
			rating_min_ = lo;
			rating_max_ = hi;
			return true;
		}

		// "2020", "2020-05", "2020-05-03" give the first and last day of that span
		private static bool parse_date( string s, out DateTime first, out DateTime last )
		{
			first = last = DateTime.MinValue;
			var formats = new[] { "yyyy-MM-dd", "yyyy-MM", "yyyy" };
			for( int i = 0; i < formats.Length; i++ )
			{
				if( DateTime.TryParseExact( s, formats[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out first ) )
				{
					last = i == 0 ? first : i == 1 ? first.AddMonths( 1 ).AddDays( -1 ) : first.AddYears( 1 ).AddDays( -1 );
					return true;
				}
			}
			return false;
		}

		private bool parse_dates( string value )
		{
			DateTime min = DateTime.MinValue, max = DateTime.MaxValue, unused;
			int dots = value.IndexOf( ".." );
			if( dots < 0 )
			{
				if( !parse_date( value, out min, out max ) )
					return false;
			}
			else
			{
				var from = value.Substring( 0, dots );
				var to = value.Substring( dots + 2 );
				if( from == "" && to == "" )
					return false;
				if( from != "" && !parse_date( from, out min, out unused ) )
					return false;
				if( to != "" && !parse_date( to, out unused, out max ) )
					return false;
				if( min > max )
					return false;
			}
			min_date_time_ = date_ranges_.Count == 0 || min < min_date_time_ ? min : min_date_time_;
			max_date_time_ = date_ranges_.Count == 0 || max > max_date_time_ ? max : max_date_time_;
			date_ranges_.Add( Tuple.Create( min, max ) );
			return true;
		}

		private static bool has_text( string s, string part ) => s.IndexOf( part, StringComparison.OrdinalIgnoreCase ) >= 0;

		private static bool in_file_size( int kb, file_size_type t )
		{
			switch( t )
			{
				case file_size_type.small: return kb < 500;
				case file_size_type.medium: return kb >= 500 && kb < 2048;
				case file_size_type.large: return kb >= 2048 && kb < 8192;
				case file_size_type.huge: return kb >= 8192;
			}
			return true;
		}

		private static bool in_picture_size( System.Windows.Size size, picture_size_type t )
		{
			if( t == picture_size_type.any )
				return true;
			// 1x1 = not read yet: matches no size class
			if( size.Width <= 1 && size.Height <= 1 )
				return false;
			var mp = size.Width * size.Height / 1e6;
			switch( t )
			{
				case picture_size_type.small: return mp < 1;
				case picture_size_type.medium: return mp >= 1 && mp < 4;
				case picture_size_type.large: return mp >= 4 && mp < 12;
			}
			return mp >= 12;
		}

		/// <summary>
		/// The tags a "prefix:" word looks at: own and automatic ones, and with place, "place:" and the
		/// place of the picture's GPS position.
		/// </summary>
		internal static IEnumerable<string> prefixed_tags( extra_info e, auto_tags auto, bool place )
		{
			var tags = e.tags.Concat( auto?.tags.Select( a => a.tag_string ) ?? Enumerable.Empty<string>() );
			var gps_place = place ? e.gps_place : null;
			return gps_place != null ? tags.Concat( new[] { "place:" + gps_place } ) : tags;
		}

		// a word's alternatives: the other quoted file names, or the words of its prefix
		private static object alternatives_key( tags_string.tag w )
		{
			int colon = w.text.IndexOf( ':' );
			return w.quoted ? "\"" : colon > 0 ? w.text.Substring( 0, colon + 1 ).ToLower() : (object)w;
		}

		// one word of tags_filter_string
		private static bool word_matches( tags_string.tag w, extra_info e, IReadOnlyList<string> own, auto_tags auto )
		{
			var autos = auto?.tags.Select( a => a.tag_string ) ?? Enumerable.Empty<string>();
			if( w.quoted )
				return has_text( e.name, w.text );
			if( w.text.StartsWith( "#" ) )
				return own.Any( t => string.Equals( t, w.text.Substring( 1 ), StringComparison.OrdinalIgnoreCase ) );
			if( w.text.IndexOf( ':' ) > 0 )
			{
				var text = w.text.Replace( "\"", "" );
				return prefixed_tags( e, auto, text.StartsWith( "place:", StringComparison.OrdinalIgnoreCase ) )
					.Any( a => a.StartsWith( text, StringComparison.OrdinalIgnoreCase ) );
			}
			return has_text( e.name, w.text ) || own.Any( t => has_text( t, w.text ) ) || autos.Any( a => has_text( a, w.text ) );
		}

		/// <summary>
		/// Whether a picture passes. selection: keys of the selected pictures (for only_selection).
		/// </summary>
		internal bool matches( extra_info e, ISet<string> selection )
		{
			if( force_guids_.Count > 0 || match_guids_.Count > 0 )
			{
				var guid = e.cache?.guid;
				if( guid != null && force_guids_.Contains( guid ) )
					return true;
				if( match_guids_.Count > 0 && ( guid == null || !match_guids_.Contains( guid ) ) )
					return false;
			}
			if( show_hidden_files_ != null && e.is_hidden != show_hidden_files_ )
				return false;
			if( only_heart_ != null && e.is_favorite != only_heart_ )
				return false;
			if( only_pinned_ && !e.is_pinned )
				return false;
			if( show_only_important_ && !( e.is_favorite || e.rating >= IMPORTANT_RATING ) )
				return false;
			if( only_selection_ && !selection.Contains( picture_settings.key( e.full_name ) ) )
				return false;
			if( e.rating < rating_min_ || e.rating > rating_max_ )
				return false;
			var own = e.tags;
			if( has_tags_ != null && ( own.Count > 0 ) != has_tags_ )
				return false;
			if( has_comments_ != null && ( e.comments.Trim() != "" ) != has_comments_ )
				return false;
			if( comments_.Trim() != "" && !has_text( e.comments, comments_.Trim() ) )
				return false;
			if( min_date_time_ != DateTime.MinValue || max_date_time_ != DateTime.MaxValue )
			{
				var d = e.write_time.Date;
				if( d < min_date_time_.Date || d > max_date_time_.Date )
					return false;
				if( date_ranges_.Count > 1 && !date_ranges_.Any( r => d >= r.Item1.Date && d <= r.Item2.Date ) )
					return false;
			}
			if( file_size_ != file_size_type.any && !in_file_size( e.file_size_kb, file_size_ ) )
				return false;
			if( !in_picture_size( e.picture_size, picture_size_ ) )
				return false;
			if( tags_filter_string_.Trim() != "" )
			{
				var auto = used_tags.inst.get_auto_tags_for_single_file( e.full_name );
				var words = new tags_string( tags_filter_string_ ).tags.ToList();
				if( words.Any( w => w.negated && word_matches( w, e, own, auto ) ) )
					return false;
				foreach( var alternatives in words.Where( w => !w.negated ).GroupBy( alternatives_key ) )
					if( !alternatives.Any( w => word_matches( w, e, own, auto ) ) )
						return false;
			}
			return true;
		}
	}
}
