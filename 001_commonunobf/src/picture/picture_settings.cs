using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using common.picture_draw;
using log4net;
using Newtonsoft.Json;

[assembly: InternalsVisibleTo( "tests" )]

namespace common.picture
{
	// The user's own data per picture (rating, comments, tags, pin, hidden, favourite, rotation, deletion),
	// kept between runs in one JSON file in the app's local folder, keyed by the lower-cased full path.
	public class picture_settings
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static picture_settings inst { get; } = new picture_settings( picture_dirs.inst.local_dir );

		internal class user_data
		{
			public int rating;
			public string comments;
			public List<string> tags;
			public bool hidden, pinned, favorite;
			public int angle = -1;
			public string parent_guid;
			// where a file deleted from the app waits for an undo
			public string deleted_to;

			internal bool is_empty => rating == 0 && string.IsNullOrEmpty( comments ) && ( tags == null || tags.Count == 0 )
				&& !hidden && !pinned && !favorite && angle < 0 && parent_guid == null && deleted_to == null;
		}

		private readonly string file_;
		private readonly string deleted_dir_;
		private readonly Dictionary<string, user_data> data_ = new Dictionary<string, user_data>();
		private readonly Dictionary<string, extra_info> infos_ = new Dictionary<string, extra_info>();

		// dir: the folder that holds the settings file and the deleted files (ends with a separator)
		internal picture_settings( string dir )
		{
			file_ = dir + "picture_settings.json";
			deleted_dir_ = dir + @"deleted_pics\";
			try
			{
				if( File.Exists( file_ ) )
					data_ = JsonConvert.DeserializeObject<Dictionary<string, user_data>>( File.ReadAllText( file_ ) ) ?? data_;
			}
			catch( Exception e )
			{
				logger.Error( "can't read picture settings " + file_ + ": " + e.Message );
			}
			purge_deleted();
		}

		// the key of a file in maps and sets of names
		internal static string key( string full_name ) => full_name.ToLower().Replace( '/', '\\' );

		// The undo list lives for one run only: files deleted in an earlier run can no longer come back.
		private void purge_deleted()
		{
			foreach( var d in data_.Values.Where( d => d.deleted_to != null ).ToList() )
			{
				try { File.Delete( d.deleted_to ); }
				catch( Exception e ) { logger.Error( "can't remove deleted file " + d.deleted_to + ": " + e.Message ); }
				d.deleted_to = null;
			}
			foreach( var k in data_.Where( d => d.Value.is_empty ).Select( d => d.Key ).ToList() )
				data_.Remove( k );
		}

		public extra_info picture_info( string full_name )
		{
			lock( this )
			{
				extra_info info;
				if( !infos_.TryGetValue( key( full_name ), out info ) )
					infos_.Add( key( full_name ), info = new_info( full_name ) );
				return info;
			}
		}

		// A new extra_info for a changed file (same user data); the old one stays with whoever holds it.
		public extra_info reload_picture_info( string full_name )
		{
			lock( this )
				return infos_[key( full_name )] = new_info( full_name );
		}

		private extra_info new_info( string full_name )
		{
			user_data data;
			extra_info old;
			if( infos_.TryGetValue( key( full_name ), out old ) )
				data = old.data_;
			else if( !data_.TryGetValue( key( full_name ), out data ) )
				data = new user_data();
			return new extra_info( this, full_name, data );
		}

		// Applies one change to a picture's data and saves.
		internal void change( extra_info info, Action change )
		{
			lock( this )
			{
				change();
				keep( info.full_name, info.data_ );
				save();
			}
		}

		private void keep( string full_name, user_data data )
		{
			if( data.is_empty )
				data_.Remove( key( full_name ) );
			else
				data_[key( full_name )] = data;
		}

		private void save()
		{
			try
			{
				File.WriteAllText( file_ + ".copy", JsonConvert.SerializeObject( data_ ) );
				if( File.Exists( file_ ) )
					File.Delete( file_ );
				File.Move( file_ + ".copy", file_ );
			}
			catch( Exception e )
			{
				logger.Error( "can't save picture settings " + file_ + ": " + e.Message );
			}
		}

		// Moves the files into the app's deleted folder, from where undelete_pics brings them back.
		public void delete_pics( List<string> full_names )
		{
			lock( this )
			{
				Directory.CreateDirectory( deleted_dir_ );
				foreach( var name in full_names )
				{
					try
					{
						if( !File.Exists( name ) )
							continue;
						var info = picture_info( name );
						var to = deleted_dir_ + Guid.NewGuid().ToString( "N" ) + "_" + Path.GetFileName( name );
						File.Move( name, to );
						info.data_.deleted_to = to;
						keep( name, info.data_ );
					}
					catch( Exception e )
					{
						logger.Error( "can't delete " + name + ": " + e.Message );
					}
				}
				save();
			}
		}

		internal void undelete_pics( IEnumerable<string> full_names )
		{
			lock( this )
			{
				foreach( var name in full_names )
				{
					var info = picture_info( name );
					var from = info.data_.deleted_to;
					try
					{
						if( from == null || File.Exists( name ) )
							continue;
						Directory.CreateDirectory( Path.GetDirectoryName( name ) );
						File.Move( from, name );
						info.data_.deleted_to = null;
						keep( name, info.data_ );
					}
					catch( Exception e )
					{
						logger.Error( "can't bring back " + name + ": " + e.Message );
					}
				}
				save();
			}
		}

		// the toolbar's pin badge
		public int pinned_count()
		{
			lock( this )
				return data_.Values.Count( d => d.pinned );
		}

		public void unpin_all()
		{
			lock( this )
			{
				foreach( var d in data_.ToList() )
				{
					d.Value.pinned = false;
					keep( d.Key, d.Value );
				}
				save();
			}
		}
	}
}
