/*
 * Keeps the user's albums as a JSON list in one file: the constructor loads it, and each add
 * appends the album, writes the whole list back and raises a change for last_added. Load and save
 * failures are only logged, so a missing or unreadable file leaves an empty list. Change events
 * are raised on the thread that makes the change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using common.picture_draw;
using log4net;
using Newtonsoft.Json;

namespace common.album
{
	// the user's albums, kept in a file (inst: albums.json in the app's local folder)
	public class albums_list : INotifyPropertyChanged
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static albums_list inst { get; } = new albums_list( picture_dirs.inst.local_dir + "albums.json" );

		private readonly string file_name_;
		private List<album> albums_ = new List<album>();
		private int cur_album_index_ = -1;
		private album last_added_;

		public event PropertyChangedEventHandler PropertyChanged;

		public albums_list( string file_name )
		{
			file_name_ = file_name;
			load();
		}

		private void load()
		{
			try
			{
				// A file that deserializes to null falls back to an empty list, so albums is never
				// null.
				if ( File.Exists( file_name_ ) )
					albums_ = JsonConvert.DeserializeObject<List<album>>( File.ReadAllText( file_name_ ) ) ?? new List<album>();
			}
			catch ( Exception e )
			{
				logger.Error( "can't load albums " + e.Message );
			}
			// Raised even when the file was missing; from the constructor no handler can be
			// attached yet.
			on_property_changed( nameof( albums ) );
		}

		private void save()
		{
			try
			{
				File.WriteAllText( file_name_, JsonConvert.SerializeObject( albums_ ) );
			}
			catch ( Exception e )
			{
				logger.Error( "can't save albums " + e.Message );
			}
		}

		public IReadOnlyList<album> albums => albums_;

		// -1 = none
		public int cur_album_index
		{
			get { return cur_album_index_; }
			set
			{
				// Setting the same index again raises no change.
				if ( cur_album_index_ == value ) return;
				cur_album_index_ = value;
				on_property_changed();
			}
		}

		public album last_added => last_added_;

		public void add( album a )
		{
			// The album joins the list before the save, so if the save fails it is still listed
			// until the app restarts.
			albums_.Add( a );
			last_added_ = a;
			save();
			on_property_changed( nameof( last_added ) );
		}

		private void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}
	}
}
