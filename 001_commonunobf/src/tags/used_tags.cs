using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using common.picture;
using common.picture_draw;
using log4net;
using Newtonsoft.Json;

namespace common.tags
{
	/// <summary>
	/// Every tag in use: the own (#) tags known so far and the automatic tags of each file. Kept between runs
	/// in used_tags.json in the app's local folder. Thread safe.
	/// </summary>
	public class used_tags
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private static readonly Lazy<used_tags> inst_ = new Lazy<used_tags>( () => new used_tags() );
		public static used_tags inst => inst_.Value;

		private class saved
		{
			public List<string> myown = new List<string>();
			// lower-case full name -> automatic tags
			public Dictionary<string, List<string>> auto = new Dictionary<string, List<string>>();
		}

		// asking picture_dirs for the folder creates it when missing
		private static string file => picture_dirs.inst.local_dir + "used_tags.json";
		private readonly SortedSet<string> myown_ = new SortedSet<string>( StringComparer.OrdinalIgnoreCase );
		private readonly Dictionary<string, auto_tags> auto_ = new Dictionary<string, auto_tags>();

		private used_tags()
		{
			try
			{
				if( File.Exists( file ) )
				{
					var s = JsonConvert.DeserializeObject<saved>( File.ReadAllText( file ) );
					foreach( var t in s.myown )
						myown_.Add( t );
					foreach( var a in s.auto )
						auto_[a.Key] = new auto_tags( a.Value );
				}
			}
			catch( Exception e )
			{
				logger.Error( "can't load used tags " + e.Message );
			}
		}

		private void save()
		{
			try
			{
				var s = new saved { myown = myown_.ToList(), auto = auto_.ToDictionary( a => a.Key, a => a.Value.tags.Select( t => t.tag_string ).ToList() ) };
				File.WriteAllText( file, JsonConvert.SerializeObject( s ) );
			}
			catch( Exception e )
			{
				logger.Error( "can't save used tags " + e.Message );
			}
		}

		private static string key( string full_name ) => picture_settings.key( full_name );

		internal void add_myown_tags( IEnumerable<string> names )
		{
			lock( this )
			{
				bool any_new = false;
				foreach( var n in names )
					any_new |= myown_.Add( n );
				if( any_new )
					save();
			}
		}

		/// <summary>
		/// Stores the recognised tags of a file (null or empty: none known).
		/// </summary>
		public void set_auto_tags( string full_name, IEnumerable<string> tags )
		{
			lock( this )
			{
				if( tags == null || !tags.Any() )
					auto_.Remove( key( full_name ) );
				else
					auto_[key( full_name )] = new auto_tags( tags );
				save();
			}
		}

		/// <summary>
		/// Appended to the tags box when editing starts, so the user types the next own tag at once.
		/// </summary>
		public string edit_myown_tags_suffix( string current_tags )
		{
			var cur = current_tags ?? "";
			if( cur.EndsWith( "#" ) )
				return "";
			return cur.Trim() == "" || cur.EndsWith( " " ) ? "#" : " #";
		}

		public IReadOnlyList<string> all_autocomplete_myown_tags
		{
			get
			{
				lock( this )
					return myown_.Select( t => "#" + t ).ToList();
			}
		}

		private static own_tags tags_of( picture_ctrl_item p ) => p?.extra?.tag ?? new own_tags();

		/// <summary>
		/// Own tags any of the pictures has ("#a"): what can be removed from them.
		/// </summary>
		public IReadOnlyList<string> get_autocomplete_myown_tags( List<picture_ctrl_item> pics )
		{
			return pics.SelectMany( p => tags_of( p ).names ).Distinct( StringComparer.OrdinalIgnoreCase )
				.OrderBy( t => t, StringComparer.OrdinalIgnoreCase ).Select( t => "#" + t ).ToList();
		}

		/// <summary>
		/// Own tags every picture has ("#a").
		/// </summary>
		public IReadOnlyList<string> get_common_myown_tags( List<picture_ctrl_item> pics )
		{
			if( pics.Count < 1 )
				return new List<string>();
			IEnumerable<string> common = tags_of( pics[0] ).names;
			foreach( var p in pics.Skip( 1 ) )
				common = common.Intersect( tags_of( p ).names, StringComparer.OrdinalIgnoreCase );
			return common.Select( t => "#" + t ).ToList();
		}

		public tags_string to_tags_string( string text ) => new tags_string( text );

		private static IEnumerable<Tuple<tag_info, int>> count( IEnumerable<auto_tags> tags )
		{
			return tags.SelectMany( a => a.tags.Select( t => t.tag_string ).Distinct() ).GroupBy( t => t )
				.Select( g => Tuple.Create( new tag_info( g.Key ), g.Count() ) ).ToList();
		}

		/// <summary>
		/// Every automatic tag with the number of files that have it.
		/// </summary>
		public IEnumerable<Tuple<tag_info, int>> all_auto_tags
		{
			get
			{
				lock( this )
					return count( auto_.Values );
			}
		}

		public IEnumerable<Tuple<tag_info, int>> get_auto_tags_for_files( List<string> full_names )
		{
			lock( this )
				return count( full_names.Select( key ).Distinct().Where( auto_.ContainsKey ).Select( k => auto_[k] ) );
		}

		/// <summary>
		/// Own tags (without "#") among the pictures, with the number of pictures having each.
		/// </summary>
		public IEnumerable<Tuple<string, int>> get_myown_tags( IReadOnlyList<picture_ctrl_item> pics )
		{
			return pics.SelectMany( p => tags_of( p ).names ).GroupBy( t => t, StringComparer.OrdinalIgnoreCase )
				.Select( g => Tuple.Create( g.Key, g.Count() ) ).ToList();
		}

		/// <summary>
		/// Recognised tags of a file; null when not computed.
		/// </summary>
		public auto_tags get_auto_tags_for_single_file( string full_name )
		{
			lock( this )
				return auto_.TryGetValue( key( full_name ), out var t ) ? t : null;
		}
	}
}
