using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using common.global_sett;
using common.picture_draw;
using common.util;
using log4net;
using Newtonsoft.Json;

namespace common_ui.about
{
	/// <summary>
	/// The about window's state: the version, the release notes (from the address in
	/// sett.release_notes_url, a JSON list of { "version": "1.2.3", "notes": "..." }), how many of
	/// them are newer than this version, and the install of a downloaded update. The notes load on a
	/// worker thread; changes are raised on the thread that made the model (the about window's).
	/// </summary>
	public class about_view_model : INotifyPropertyChanged
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private class release_note
		{
			[JsonProperty( "version" )] public string version = "";
			[JsonProperty( "notes" )] public string notes = "";
		}

		private string release_notes_ = "";
		private int whats_new_count_;
		private bool can_install_new_version_now_;
		private readonly Dispatcher dispatcher_ = Dispatcher.CurrentDispatcher;

		public string version => "Version " + common_util.version();

		/// <summary>
		/// Blocks: asks the release-notes address, then shows the notes, newest first.
		/// </summary>
		public void load_release_notes()
		{
			var address = sett.inst.release_notes_url;
			if( string.IsNullOrWhiteSpace( address ) )
				return;
			try
			{
				string text;
				using( var client = new HttpClient { Timeout = TimeSpan.FromSeconds( 30 ) } )
					text = client.GetStringAsync( address ).Result;
				show_release_notes( text );
			}
			catch( Exception e )
			{
				logger.Info( "no release notes: " + e.Message );
			}
		}

		/// <summary>
		/// Shows the notes; the ones of versions newer than this one count as what's new.
		/// </summary>
		private void show_release_notes( string json )
		{
			var current = full_version( common_util.version() );
			var notes = JsonConvert.DeserializeObject<List<release_note>>( json )
				.Select( n => new { n.notes, text = n.version, version = full_version( n.version ) } )
				.OrderByDescending( n => n.version )
				.ToList();
			whats_new_count = notes.Count( n => n.version > current );
			release_notes = string.Join( Environment.NewLine + Environment.NewLine,
				notes.Select( n => n.text + ( n.version > current ? " (new)" : "" ) + Environment.NewLine + n.notes ) );
		}

		// "1.2" -> 1.2.0.0, so versions with fewer parts compare as expected; unreadable -> 0.0.0.0
		private static Version full_version( string s )
		{
			Version v;
			if( !Version.TryParse( s, out v ) )
				return new Version( 0, 0, 0, 0 );
			return new Version( v.Major, v.Minor, Math.Max( v.Build, 0 ), Math.Max( v.Revision, 0 ) );
		}

		/// <summary>
		/// Starts the installer of the newest downloaded kit; false if there is none.
		/// </summary>
		public bool install_new_version()
		{
			var kit = new DirectoryInfo( picture_dirs.inst.local_kits_dir ).EnumerateFiles( "*.msi" )
				.OrderByDescending( f => f.LastWriteTime ).FirstOrDefault();
			if( kit == null )
				return false;
			logger.Info( "installing " + kit.FullName );
			latest_version.run_autoupdate_kit( kit.FullName );
			return true;
		}

		public string release_notes
		{
			get { return release_notes_; }
			private set
			{
				if( value == release_notes_ )
					return;
				release_notes_ = value;
				on_property_changed();
			}
		}

		public int whats_new_count
		{
			get { return whats_new_count_; }
			private set
			{
				if( value == whats_new_count_ )
					return;
				whats_new_count_ = value;
				on_property_changed();
			}
		}

		public bool can_install_new_version_now
		{
			get { return can_install_new_version_now_; }
			set
			{
				if( value == can_install_new_version_now_ )
					return;
				can_install_new_version_now_ = value;
				on_property_changed();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			common_util.on_thread_of( dispatcher_, () => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) ) );
		}
	}
}
