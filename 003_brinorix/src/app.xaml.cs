/*
 * Starts the application: it reads the single command-line argument, runs a chain of checks that
 * decide whether this process should keep running, and if so builds the main window, applies the
 * saved theme colour and light or dark mode, and starts a background update check. OnStartup
 * drives the whole flow and writes the static flags that the public properties expose. Any check
 * may set suppress_running_, after which the later steps are skipped and the process shuts down.
 * Installer kits are .msi files in the local kits folder. A timestamp file written on login starts
 * lets a relaunched process tell whether the kit was started from a login run.
 */
using brinorix.main;

using MaterialDesignThemes.Wpf;
using MaterialDesignColors;
using common.util;
using common.picture_draw;
using common.global_sett;
using common_unobf;
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Threading;

namespace brinorix
{
	public class App : Application
	{
		public static bool suppress_running
		{
			get
			{
				return suppress_running_;
			}
		}

		public static bool is_startup
		{
			get
			{
				return is_startup_;
			}
		}

		public static string run_type
		{
			get
			{
				return run_type_;
			}
		}

		public static bool is_upgrade
		{
			get
			{
				return is_upgrade_;
			}
		}

		/// <summary>
		/// Runs off the UI thread, started from OnStartup, and is skipped in the process relaunched
		/// to wait for an installer. check_run_setup_kit fills kit and url through ref, and an
		/// empty url means there is nothing to fetch.
		/// </summary>
		private void auto_update_task( StartupEventArgs e )
		{
			var wait_kit_end = e.Args.Length == 1 && e.Args[ 0 ] == "wait_kit_end";

			if( ms_store.can_do_auto_update() && common_util.auto_update_to_newest_version && !wait_kit_end )
			{
				string kit = "";
				string url = "";
				latest_version.check_run_setup_kit( ref kit, ref url );

				if( url != "" )
				{
					Task.Run( () =>
					{
						// A successful download is reported through the window's dispatcher,
						// because the view model belongs to the UI thread.
						if( latest_version.load_setup_kit( url, kit ) )
							main_window_.Dispatcher.Invoke( () => ( ( main_window_.DataContext ) as main_view_model ).can_install_update_now = true );
					} );
				}
			}
		}

		/// <summary>
		/// Returns the full path of the most recently written .msi, or empty when there is none,
		/// when its name holds no digit, or when the folder can't be read.
		/// </summary>
		public static string latest_downloaded_kit()
		{
			try
			{
				var file = new DirectoryInfo( picture_dirs.inst.local_kits_dir ).EnumerateFiles( "*.msi" ).OrderByDescending( f => f.LastWriteTime ).FirstOrDefault();
				if( file == null )
					return "";
				else if( !char.IsDigit( file.Name.FirstOrDefault( char.IsDigit ) ) )
				{
					return "";
				}
				return file.FullName;
			}
			catch
			{
			}

			return "";
		}

		/// <summary>
		/// Returns the newest kit only when its version is above the running one; store installs
		/// and debug builds never get a kit.
		/// </summary>
		string run_now_kit()
		{
			if( ms_store.is_on_ms_store )
				return "";

			if( common_util.is_debug )
				return "";

			try
			{
				var file = new DirectoryInfo( picture_dirs.inst.local_kits_dir ).EnumerateFiles( "*.msi" ).OrderByDescending( f => f.LastWriteTime ).FirstOrDefault();
				if( file == null )
					return "";

				var kit_name = file.Name;
				var first_digit = kit_name.FirstOrDefault( char.IsDigit );
				if( !char.IsDigit( first_digit ) )
				{
					return "";
				}

				if( ( new Version( kit_name.Substring( kit_name.IndexOf( first_digit ) ).Replace( ".msi", ".0" ) ) > ( new Version( common_util.version() ) ) ) )
					return file.FullName;
			}
			catch
			{
			}

			return "";
		}

		Mutex mutex_;
		bool _contentLoaded;

		/// <summary>
		/// True while the current time is still before the marker written by dump_last_startup,
		/// that is, within a minute of a login start. The marker is then deleted so it counts only
		/// once. A missing or unparsable file gives false.
		/// </summary>
		bool kit_ran_from_startup()
		{
			try
			{
				var last_startup_file = picture_dirs.inst.local_dir + "last_startup.txt";

				var startup_marker_ticks = File.Exists( last_startup_file ) ? long.Parse( File.ReadAllText( last_startup_file ) ) : 0;
				if( DateTime.Now.Ticks < startup_marker_ticks )
				{
					try
					{
						File.Delete( last_startup_file );
					}
					catch
					{
					}
					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		void dump_last_startup()
		{
			try
			{
				var last_startup_file = picture_dirs.inst.local_dir + "last_startup.txt";
				// The marker is now plus one minute, the window that kit_ran_from_startup checks
				// against.
				var ticks = DateTime.Now.AddMinutes( 1 ).Ticks;
				File.WriteAllText( last_startup_file, ticks.ToString() );
			}
			catch
			{
			}
		}

		protected override void OnStartup( StartupEventArgs e )
		{
			picture_dirs.inst.configure_logs();
			is_startup_ = e.Args.Length == 1 && e.Args[ 0 ] == "startup";
			// get_run_type reads is_startup, so is_startup_ must be set before this call.
			run_type_ = get_run_type( e.Args );

			common_util.init_exceptions_on_release();
			common_ui.effects.image.draw_font_families.inst.load_async();

			// A setup start relaunches this program with wait_kit_end to wait for the install to
			// finish, then quits.
			if( e.Args.Length == 1 && e.Args[ 0 ] == "setup" && ms_store.can_do_auto_update() )
			{
				Process.Start( Assembly.GetExecutingAssembly().Location, "wait_kit_end" );
				suppress_running_ = true;
				Current.Shutdown();
				return;
			}

			if( e.Args.Length == 1 && e.Args[ 0 ] == "wait_kit_end" )
			{
				// Unless the kit came from a login run, this waits for the process showing that
				// window title to exit; after a login run this process stays quiet instead.
				if( !kit_ran_from_startup() )
				{
					Process process = null;
					foreach( var proc in Process.GetProcesses() )
					{
						if( proc.MainWindowTitle == "Phot-AWE" )
						{
							process = proc;
							break;
						}
					}

					process?.WaitForExit();
				}
				else
				{
					suppress_running_ = true;
				}
			}

			var create_new = false;
			var app_id = "";
			// Only the first process creates this named mutex. A second process holds the wake-up
			// mutex for five seconds, releases it and quits.
			mutex_ = new Mutex( true, "Global\\photoawe" + app_id, out create_new );

			if( !create_new )
			{
				suppress_running_ = true;
				try
				{
					using( var wake_up_mutex = new Mutex( true, "Global\\photawe-WakeUp" ) )
					{
						Thread.Sleep( 5000 );
						wake_up_mutex.ReleaseMutex();
					}
				}
				catch
				{
				}
				Current.Shutdown();
				return;
			}

			if( !suppress_running_ )
			{
				if( e.Args.Length == 1 && e.Args[ 0 ] == "uninstall" )
				{
					mixpanel.send_start_stats( run_type );
					suppress_running_ = true;
				}
				// a login start runs only while "Run at startup" is on
				else if( is_startup && !sett.inst.auto_run_at_startup )
					suppress_running_ = true;
			}

			if( !suppress_running )
			{
				// A newer downloaded kit runs instead of the app. On a login start the marker is
				// written first, so the kit's relaunch knows it came from startup.
				var latest_kit = run_now_kit();
				if( latest_kit != "" )
				{
					if( is_startup )
					{
						dump_last_startup();
					}

					suppress_running_ = true;
					latest_version.run_autoupdate_kit( latest_kit );
				}
			}

			if( !suppress_running_ )
			{
				if( is_startup )
				{
					dump_last_startup();
				}

				main_window_ = new MainWindow();
				Task.Run( () => mixpanel.send_start_stats( run_type ) );

				//set theme:
				var palette_helper = new PaletteHelper();
				var swatchesProvider = new SwatchesProvider();
				var color_swatch = swatchesProvider.Swatches.FirstOrDefault( s => s.Name == sett.inst.theme_color );
				if( color_swatch != null )
				{
					palette_helper.ReplacePrimaryColor( color_swatch );
				}
				palette_helper.SetLightDark( sett.inst.dark_theme );

				Task.Run( () =>
				{
					auto_update_task( e );
				} );

				base.OnStartup( e );

				// Login starts keep the window hidden and out of the taskbar.
				if( is_startup_ )
				{
					main_window_.ShowInTaskbar = false;
					main_window_.Hide();
				}
				else
				{
					main_window_.Show();
				}
			}
			else
			{
				Current.Shutdown();
			}
		}

		/// <summary>
		/// Checks run in order: uninstall, then startup, then first_time when the run index reads
		/// 0, then upgrade when the stored version differs, else running. On upgrade the current
		/// version is stored, so the next start reports running.
		/// </summary>
		string get_run_type( string[] args )
		{
			if( args.Length == 1 && args[ 0 ] == "uninstall" )
			{
				return "uninstall";
			}

			if( is_startup )
				return "startup";

			var run_index = new registry_int( "HKCU/Software/phot-awe/run-index" );
			if( run_index.get() == 0 )
				return "first_time";

			var run_version = new common.util.registry_string( "HKCU/Software/phot-awe/run-version" );
			if( run_version.get() != common_util.version() )
			{
				is_upgrade_ = true;
				run_version.set( common_util.version() );
				return "upgrade";
			}

			return "running";
		}

		/// <summary>
		/// _contentLoaded makes repeat calls load the XAML only once.
		/// </summary>
		public void InitializeComponent()
		{
			if( _contentLoaded == true )
			{
				return;
			}

			_contentLoaded = true;
			var uri = new System.Uri( "/photawe;component/app.xaml", System.UriKind.Relative );
			LoadComponent( this, uri);
		}

		/// <summary>
		/// WPF requires the UI thread to be a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}

		/// <summary>
		/// Only OnStartup and get_run_type write these; the read-only static properties expose
		/// them.
		/// </summary>
		static bool suppress_running_ = false;
		static bool is_startup_ = false;
		static string run_type_ = "";
		static bool is_upgrade_ = false;

		static MainWindow main_window_;
	}
}
