/*
 * Holds the app's settings as one lazily created instance. The first read of inst runs
 * load_at_start, which fills a fresh object from the JSON file and registers a save at process
 * exit. Every setter goes through set_value, which writes the field under lock_ and sets
 * needs_save. Setting needs_save restarts a one-shot timer, so a burst of changes leads to a
 * single save. features_counter keeps its counts in feature_counts_ under the same lock_, so save
 * serializes them consistently with the other fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using common.picture_draw;
using log4net;
using Newtonsoft.Json;

namespace common.global_sett
{
	// The app's settings, kept as JSON in the local folder and loaded at start. A change raises
	// PropertyChanged under the setting's name and is saved shortly after (and at exit).
	[JsonObject( MemberSerialization.OptIn )]
	public class sett : INotifyPropertyChanged
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Each needs_save = true pushes the save back to this long after the latest change. For
		/// example, changes at 0, 400 and 800 ms give one save at about 1800 ms.
		/// </summary>
		const int SAVE_DELAY_MS = 1000;

		/// <summary>
		/// Lazy's default thread-safety mode runs load_at_start once, even when several threads
		/// reach inst together.
		/// </summary>
		static readonly Lazy<sett> inst_ = new Lazy<sett>( load_at_start );

		public static sett inst => inst_.Value;

		/// <summary>
		/// The file name is appended with no separator added, so local_dir must already end with
		/// one.
		/// </summary>
		public static string settings_file => picture_dirs.inst.local_dir + "settings.json";

		// the developer's own machine id (a fingerprint.value()); statistics from it are not sent
		public static string self_unique_id => inst.self_unique_id_;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Private: instances come only from load. The single-argument Timer constructor starts
		/// with an infinite due time, so nothing fires until needs_save calls Change.
		/// </summary>
		sett( string file )
		{
			file_ = file;
			features = new features_counter( this );
			// The callback runs save on a thread-pool thread.
			save_timer_ = new Timer( _ => save() );
		}

		static sett load_at_start()
		{
			var s = load( settings_file );
			// runs with an argument are started by the system (login, setup, uninstall)
			if( Environment.GetCommandLineArgs().Length <= 1 )
			{
				// Element 0 of the command-line args is the executable, so a length of 1 means no
				// arguments were passed. A start given one argument has length 2 and is not
				// counted.
				++s.manual_run_index_;
				// Schedules a save so the new run index is written even if nothing else changes.
				s.needs_save = true;
			}
			// save returns at once when needs_save_ is false. So this only writes changes whose
			// timer has not fired yet.
			AppDomain.CurrentDomain.ProcessExit += ( o, e ) => s.save();
			return s;
		}

		// Reads the settings from file; a missing or damaged file gives the defaults.
		public static sett load( string file )
		{
			var s = new sett( file );
			if( File.Exists( file ) )
			{
				try
				{
					// Keys missing from the file keep their field defaults. Replace makes lists
					// such as folder_shortcuts and external_devices take the file's contents
					// instead of being added to the default lists.
					JsonConvert.PopulateObject( File.ReadAllText( file ), s, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace } );
					s.first_time = false;
					// Taken before save overwrites time_spent_in_app_secs_ with this session's
					// time.
					s.prev_time_spent_in_app_secs = s.time_spent_in_app_secs_;
					// A loaded file is not marked for saving, so it is rewritten only after a
					// change or by the run-index step.
					return s;
				}
				catch( Exception e )
				{
					logger.Error( "damaged settings file " + file + ", using the defaults: " + e.Message );
					// A new object drops any fields set before the parse failed. The code then
					// falls through to the first-run defaults below.
					s = new sett( file );
				}
			}
			s.first_time = true;
			s.first_run_date_ = DateTime.Now;
			// The defaults are written out, so the next start finds a file.
			s.needs_save = true;
			return s;
		}

		// Writes the settings if anything changed since the last save.
		public void save()
		{
			// Keeps the timer thread and the exit handler from writing the file at the same time.
			lock( save_lock_ )
			{
				if( !needs_save_ )
					return;
				// Cleared before writing, so a change made during the write sets it again and
				// schedules another save. A failed write does not set it back, so the failed data
				// is only saved again after the next change.
				needs_save_ = false;
				try
				{
					string json;
					lock( lock_ )
					{
						// Seconds since this instance was created, not a running total. For
						// example, created at 10:00:00 and saved at 10:05:30 gives 330.
						time_spent_in_app_secs_ = ( int )( DateTime.Now - started_ ).TotalSeconds;
						// Serializing under lock_ keeps set_value and features_counter from
						// changing fields or feature_counts_ in the middle of the snapshot.
						json = JsonConvert.SerializeObject( this, Formatting.Indented );
					}
					var tmp = file_ + ".tmp";
					// Writing to a temp file first leaves the old settings file untouched if this
					// write throws.
					File.WriteAllText( tmp, json );
					if( File.Exists( file_ ) )
						File.Delete( file_ );
					File.Move( tmp, file_ );
				}
				catch( Exception e )
				{
					logger.Error( "could not save the settings: " + e.Message );
				}
			}
		}

		// marks the settings changed; they are saved a moment later
		public bool needs_save
		{
			get => needs_save_;
			// Setting false does not stop the timer; a pending callback then finds nothing to
			// save.
			set
			{
				needs_save_ = value;
				// A period of Infinite makes the timer one-shot, and each Change replaces any
				// earlier due time.
				if( value )
					save_timer_.Change( SAVE_DELAY_MS, Timeout.Infinite );
			}
		}

		public features_counter features { get; }

		// not saved: whether no settings were found at start
		public bool first_time { get; private set; }

		public int prev_time_spent_in_app_secs { get; private set; }

		public bool can_run_recognize_auto_tags_now()
		{
			switch( recognize_auto_tags_timing )
			{
				case recognize_auto_tags_timing_type.always:
					return true;
				case recognize_auto_tags_timing_type.midnight_to_7am:
					// True from 00:00 to 06:59 local time; at 07:00 this becomes false. never, and
					// any value not named in the enum, give false.
					return DateTime.Now.Hour < 7;
				default:
					return false;
			}
		}

		public int pics_per_row { get => pics_per_row_; set => set_value( ref pics_per_row_, value ); }
		public int main_pic_size { get => main_pic_size_; set => set_value( ref main_pic_size_, value ); }
		public int extra_main_pic_size { get => extra_main_pic_size_; set => set_value( ref extra_main_pic_size_, value ); }
		public bool show_groupings { get => show_groupings_; set => set_value( ref show_groupings_, value ); }
		public left_pane_type left_pane { get => left_pane_; set => set_value( ref left_pane_, value ); }
		public int zoom_size_of_pic { get => zoom_size_of_pic_; set => set_value( ref zoom_size_of_pic_, value ); }
		public zoom_factor_type zoom_factor_type { get => zoom_factor_type_; set => set_value( ref zoom_factor_type_, value ); }
		public bool zoom_over_mouse { get => zoom_over_mouse_; set => set_value( ref zoom_over_mouse_, value ); }
		public bool dark_theme { get => dark_theme_; set => set_value( ref dark_theme_, value ); }
		public string theme_color { get => theme_color_; set => set_value( ref theme_color_, value ); }
		public bool show_feedback { get => show_feedback_; set => set_value( ref show_feedback_, value ); }
		public bool show_rating_on_all_photos { get => show_rating_on_all_photos_; set => set_value( ref show_rating_on_all_photos_, value ); }
		public bool auto_favorite { get => auto_favorite_; set => set_value( ref auto_favorite_, value ); }
		public bool show_hidden_photos { get => show_hidden_photos_; set => set_value( ref show_hidden_photos_, value ); }
		public bool confirm_del { get => confirm_del_; set => set_value( ref confirm_del_, value ); }
		public bool confirm_hide { get => confirm_hide_; set => set_value( ref confirm_hide_, value ); }
		public bool auto_run_at_startup { get => auto_run_at_startup_; set => set_value( ref auto_run_at_startup_, value ); }
		public recognize_auto_tags_timing_type recognize_auto_tags_timing { get => recognize_auto_tags_timing_; set => set_value( ref recognize_auto_tags_timing_, value ); }
		public close_app_type close_app { get => close_app_; set => set_value( ref close_app_, value ); }
		public bool saved_all_pics_at_least_once { get => saved_all_pics_at_least_once_; set => set_value( ref saved_all_pics_at_least_once_, value ); }
		public string last_selected_picture_full_name { get => last_selected_picture_full_name_; set => set_value( ref last_selected_picture_full_name_, value ); }
		public int pic_count { get => pic_count_; set => set_value( ref pic_count_, value ); }
		public int remaining_optimize_pic_count { get => remaining_optimize_pic_count_; set => set_value( ref remaining_optimize_pic_count_, value ); }
		public bool select_multiple_folders { get => select_multiple_folders_; set => set_value( ref select_multiple_folders_, value ); }
		/// <summary>
		/// set_value compares lists by reference. Changing the returned list in place raises no
		/// PropertyChanged and schedules no save, so assign a new list instead.
		/// </summary>
		public List<string> folder_shortcuts { get => folder_shortcuts_; set => set_value( ref folder_shortcuts_, value ); }

		// the synced devices' settings (the settings page edits them); a device folder "Name (id)" under
		// the devices folder is known, with the default settings, from the first time it is asked for
		public List<external_device_settings> external_devices
		{
			get
			{
				try
				{
					// Each read rescans the devices folder. Devices already listed keep their
					// settings; only unseen ids are added.
					foreach( var dir in new DirectoryInfo( picture_dirs.inst.local_my_devices_dir ).EnumerateDirectories() )
					{
						var idx = dir.Name.IndexOf( "(" );
						if( idx < 0 || !dir.Name.EndsWith( ")" ) )
							continue;
						// Takes the text between the first "(" and the final ")". For "Phone
						// (abc1)", idx is 6 and the length is 12 - 6 - 2 = 4, giving the id "abc1"
						// and the name "Phone".
						var id = dir.Name.Substring( idx + 1, dir.Name.Length - idx - 2 ).Trim();
						if( external_devices_.All( d => d.unique_id != id ) )
						{
							external_devices_.Add( new external_device_settings { name = dir.Name.Substring( 0, idx ).Trim(), unique_id = id } );
							// Only additions schedule a save. Edits made to the returned list's
							// items must set needs_save themselves.
							needs_save = true;
						}
					}
				}
				catch( Exception e )
				{
					// For example, a missing devices folder is logged, and the devices known so
					// far are still returned.
					logger.Error( "can't list the devices: " + e.Message );
				}
				return external_devices_;
			}
		}
		public bool search_folders_first_time { get => search_folders_first_time_; set => set_value( ref search_folders_first_time_, value ); }
		public bool search_sample_album_first_time { get => search_sample_album_first_time_; set => set_value( ref search_sample_album_first_time_, value ); }
		public bool search_my_devices_first_time { get => search_my_devices_first_time_; set => set_value( ref search_my_devices_first_time_, value ); }
		public string user_email { get => user_email_; set => set_value( ref user_email_, value ); }
		public string user_name { get => user_name_; set => set_value( ref user_name_, value ); }
		public string referral { get => referral_; set => set_value( ref referral_, value ); }
		public string referral_channel { get => referral_channel_; set => set_value( ref referral_channel_, value ); }
		public bool send_self_stats { get => send_self_stats_; set => set_value( ref send_self_stats_, value ); }
		public int manual_run_index => manual_run_index_;
		public DateTime first_run_date => first_run_date_;
		public bool auto_update_to_newest_version { get => auto_update_to_newest_version_; set => set_value( ref auto_update_to_newest_version_, value ); }
		// where latest_version asks for a newer kit ("" = no updates)
		public string update_url { get => update_url_; set => set_value( ref update_url_, value ); }
		// where the about window reads the release notes, the survey page, the map server ("" = none)
		public string release_notes_url { get => release_notes_url_; set => set_value( ref release_notes_url_, value ); }
		public string survey_url { get => survey_url_; set => set_value( ref survey_url_, value ); }
		public string map_server_url { get => map_server_url_; set => set_value( ref map_server_url_, value ); }

		/// <summary>
		/// The cheap equality check runs outside the lock, so an unchanged value neither saves nor
		/// notifies. CallerMemberName gives the calling property's name, and PropertyChanged is
		/// raised on the setter's thread.
		/// </summary>
		void set_value<T>( ref T field, T value, [CallerMemberName] string name = null )
		{
			if( EqualityComparer<T>.Default.Equals( field, value ) )
				return;
			lock( lock_ )
				field = value;
			needs_save = true;
			on_property_changed( name );
		}

		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		internal readonly object lock_ = new object();
		/// <summary>
		/// Keyed by the feature_type number, so names that share a value add to one count. Stored
		/// in the JSON under "features".
		/// </summary>
		[JsonProperty( "features" )] internal Dictionary<int, int> feature_counts_ = new Dictionary<int, int>();

		[JsonProperty( "pics_per_row" )] int pics_per_row_ = 7;
		[JsonProperty( "main_pic_size" )] int main_pic_size_ = 5;
		[JsonProperty( "extra_main_pic_size" )] int extra_main_pic_size_ = 1;
		[JsonProperty( "show_groupings" )] bool show_groupings_ = true;
		[JsonProperty( "left_pane" )] left_pane_type left_pane_ = left_pane_type.folders;
		[JsonProperty( "zoom_size_of_pic" )] int zoom_size_of_pic_ = 300;
		[JsonProperty( "zoom_factor_type" )] zoom_factor_type zoom_factor_type_ = zoom_factor_type.one_and_a_half;
		[JsonProperty( "zoom_over_mouse" )] bool zoom_over_mouse_ = false;
		[JsonProperty( "dark_theme" )] bool dark_theme_ = false;
		[JsonProperty( "theme_color" )] string theme_color_ = "blue";
		[JsonProperty( "show_feedback" )] bool show_feedback_ = true;
		[JsonProperty( "show_rating_on_all_photos" )] bool show_rating_on_all_photos_ = false;
		[JsonProperty( "auto_favorite" )] bool auto_favorite_ = true;
		[JsonProperty( "show_hidden_photos" )] bool show_hidden_photos_ = false;
		[JsonProperty( "confirm_del" )] bool confirm_del_ = true;
		[JsonProperty( "confirm_hide" )] bool confirm_hide_ = true;
		[JsonProperty( "auto_run_at_startup" )] bool auto_run_at_startup_ = true;
		[JsonProperty( "recognize_auto_tags_timing" )] recognize_auto_tags_timing_type recognize_auto_tags_timing_ = recognize_auto_tags_timing_type.midnight_to_7am;
		[JsonProperty( "close_app" )] close_app_type close_app_ = close_app_type.exit;
		[JsonProperty( "saved_all_pics_at_least_once" )] bool saved_all_pics_at_least_once_ = false;
		[JsonProperty( "last_selected_picture_full_name" )] string last_selected_picture_full_name_ = "";
		[JsonProperty( "pic_count" )] int pic_count_ = 0;
		[JsonProperty( "remaining_optimize_pic_count" )] int remaining_optimize_pic_count_ = 0;
		[JsonProperty( "select_multiple_folders" )] bool select_multiple_folders_ = false;
		[JsonProperty( "folder_shortcuts" )] List<string> folder_shortcuts_ = new List<string>();
		[JsonProperty( "external_devices" )] List<external_device_settings> external_devices_ = new List<external_device_settings>();
		[JsonProperty( "search_folders_first_time" )] bool search_folders_first_time_ = true;
		[JsonProperty( "search_sample_album_first_time" )] bool search_sample_album_first_time_ = true;
		[JsonProperty( "search_my_devices_first_time" )] bool search_my_devices_first_time_ = true;
		[JsonProperty( "user_email" )] string user_email_ = "";
		[JsonProperty( "user_name" )] string user_name_ = "";
		[JsonProperty( "referral" )] string referral_ = "";
		[JsonProperty( "referral_channel" )] string referral_channel_ = "";
		[JsonProperty( "send_self_stats" )] bool send_self_stats_ = false;
		[JsonProperty( "self_unique_id" )] string self_unique_id_ = "";
		[JsonProperty( "manual_run_index" )] int manual_run_index_ = 0;
		/// <summary>
		/// A file that has this key overwrites this default on load.
		/// </summary>
		[JsonProperty( "first_run_date" )] DateTime first_run_date_ = DateTime.Now;
		[JsonProperty( "time_spent_in_app_secs" )] int time_spent_in_app_secs_ = 0;
		[JsonProperty( "auto_update_to_newest_version" )] bool auto_update_to_newest_version_ = true;
		[JsonProperty( "update_url" )] string update_url_ = "";
		[JsonProperty( "release_notes_url" )] string release_notes_url_ = "";
		[JsonProperty( "survey_url" )] string survey_url_ = "";
		[JsonProperty( "map_server_url" )] string map_server_url_ = "";

		readonly string file_;
		/// <summary>
		/// Volatile because the setters, the timer thread and the exit handler all read and write
		/// it.
		/// </summary>
		volatile bool needs_save_;
		readonly Timer save_timer_;
		readonly object save_lock_ = new object();
		/// <summary>
		/// Set when the instance is built, which is the first access to inst; save measures
		/// time_spent_in_app_secs_ from here.
		/// </summary>
		readonly DateTime started_ = DateTime.Now;
	}
}
