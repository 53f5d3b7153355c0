using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using common.global_sett;
using log4net;

namespace common.util
{
	public static class common_util
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		// A repeating timer on the owner's thread, started now; it stops while the owner is unloaded.
		public static DispatcherTimer new_timer( int interval_ms, Action tick, FrameworkElement owner, string name = null )
		{
			var timer = new_dispatcher_timer( interval_ms, tick, owner.Dispatcher, name );
			var was_running = false;
			owner.Unloaded += ( s, e ) =>
			{
				was_running = timer.IsEnabled;
				timer.Stop();
			};
			owner.Loaded += ( s, e ) =>
			{
				if( was_running )
					timer.Start();
			};
			return timer;
		}

		// A repeating timer on the given dispatcher, started now.
		public static DispatcherTimer new_dispatcher_timer( int interval_ms, Action tick, Dispatcher dispatcher, string name = null )
		{
			var timer = new DispatcherTimer( DispatcherPriority.Normal, dispatcher ) { Interval = TimeSpan.FromMilliseconds( interval_ms ) };
			timer.Tick += ( s, e ) =>
			{
				try
				{
					tick();
				}
				catch( Exception ex )
				{
					logger.Error( "timer " + ( name ?? "" ) + ": " + ex );
				}
			};
			timer.Start();
			return timer;
		}

		// Runs a once, ms from now, on the UI thread.
		public static void postpone( Action a, int ms ) => postpone_until( a, ms, () => true );

		// Checks condition every poll_ms on the UI thread, and runs a once it holds.
		public static void postpone_until( Action a, int poll_ms, Func<bool> condition )
		{
			var timer = new DispatcherTimer( DispatcherPriority.Normal, ui_dispatcher() ) { Interval = TimeSpan.FromMilliseconds( poll_ms ) };
			timer.Tick += ( s, e ) =>
			{
				// a tick already queued when the timer stopped runs nothing
				if( !timer.IsEnabled || !condition() )
					return;
				timer.Stop();
				a();
			};
			timer.Start();
		}

		// Runs a on the dispatcher's thread: now when called there (or with no dispatcher), else queued.
		public static void on_thread_of( Dispatcher d, Action a )
		{
			if( d == null || d.CheckAccess() )
				a();
			else
				d.BeginInvoke( DispatcherPriority.Normal, a );
		}

		// the application's dispatcher; without a WPF application, the calling thread's
		static Dispatcher ui_dispatcher()
		{
			try
			{
				var d = app_dispatcher();
				if( d != null )
					return d;
			}
			catch
			{
			}
			return Dispatcher.CurrentDispatcher;
		}

		[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.NoInlining )]
		static Dispatcher app_dispatcher()
		{
			return Application.Current?.Dispatcher;
		}

		// Folder picker; "" on cancel.
		public static string folder_open( UserControl owner, string initial_folder )
		{
			// a file dialog that accepts a made-up file name inside the chosen folder
			var dlg = new Microsoft.Win32.OpenFileDialog
			{
				Title = "Select a folder",
				ValidateNames = false,
				CheckFileExists = false,
				CheckPathExists = true,
				FileName = "Folder Selection",
			};
			if( Directory.Exists( initial_folder ) )
				dlg.InitialDirectory = initial_folder;
			var owner_window = owner != null ? Window.GetWindow( owner ) : null;
			if( dlg.ShowDialog( owner_window ) != true )
				return "";
			return Path.GetDirectoryName( dlg.FileName ) ?? "";
		}

		// Copies the files into the folder, leaving out those that fail (unreadable, or a file of that
		// name already there); how many were copied.
		public static int copy_files_to_dir( IEnumerable<string> files, string dir )
		{
			int copied = 0;
			foreach( var f in files )
			{
				try
				{
					File.Copy( f, Path.Combine( dir, Path.GetFileName( f ) ) );
					++copied;
				}
				catch( Exception e )
				{
					logger.Error( "can't copy " + f + " to " + dir + ": " + e.Message );
				}
			}
			return copied;
		}

		// Folders searched on the first run (path, levels to force).
		public static IEnumerable<Tuple<string, int>> first_time_search_dirs
		{
			get
			{
				var dirs = new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.CommonPictures }
					.Select( Environment.GetFolderPath )
					.Where( d => d != "" && Directory.Exists( d ) )
					.Distinct( StringComparer.OrdinalIgnoreCase );
				return dirs.Select( d => Tuple.Create( d, 1 ) ).ToList();
			}
		}

		public static bool auto_update_to_newest_version => sett.inst.auto_update_to_newest_version;

		public static bool is_debug
		{
			get
			{
#if DEBUG
				return true;
#else
				return false;
#endif
			}
		}

		// the app's version, e.g. "1.2.3.0"
		public static string version()
		{
			var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			return asm.GetName().Version.ToString();
		}

		// In release builds, unhandled exceptions are logged instead of ending the app where possible.
		public static void init_exceptions_on_release()
		{
			if( is_debug )
				return;
			AppDomain.CurrentDomain.UnhandledException += ( s, e ) => logger.Fatal( "unhandled exception: " + e.ExceptionObject );
			TaskScheduler.UnobservedTaskException += ( s, e ) =>
			{
				logger.Error( "unobserved task exception: " + e.Exception );
				e.SetObserved();
			};
			if( Application.Current != null )
				Application.Current.DispatcherUnhandledException += ( s, e ) =>
				{
					logger.Fatal( "unhandled UI exception: " + e.Exception );
					e.Handled = true;
				};
		}

		// "", ".", "..", ... changing every half second, up to max_dots dots
		public static string dots_suffix( int max_dots )
		{
			var count = ( int )( DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 500 % ( max_dots + 1 ) );
			return new string( '.', count );
		}

		public static void swap<T>( ref T a, ref T b )
		{
			var t = a;
			a = b;
			b = t;
		}

		public static void bring_to_fg( Window w )
		{
			if( w.WindowState == WindowState.Minimized )
				w.WindowState = WindowState.Normal;
			w.Show();
			w.Activate();
			w.Topmost = true;
			w.Topmost = false;
			w.Focus();
		}

		public static string friendly_date( DateTime t )
		{
			var days = ( DateTime.Now.Date - t.Date ).Days;
			if( days == 0 )
				return "Today";
			if( days == 1 )
				return "Yesterday";
			if( days > 1 && days < 7 )
				return t.ToString( "dddd" );
			if( t.Year == DateTime.Now.Year )
				return t.ToString( "MMMM d" );
			return t.ToString( "MMMM d, yyyy" );
		}

		public static string full_date( DateTime t )
		{
			return t.ToString( "D" );
		}

		public static string full_date_time( DateTime t )
		{
			return t.ToString( "D" ) + " " + t.ToString( "t" );
		}

		// POSTs the fields as a form; false on failure.
		public static bool post_html_page( string url, Dictionary<string, string> fields )
		{
			try
			{
				using( var client = new HttpClient { Timeout = TimeSpan.FromSeconds( 30 ) } )
				using( var response = client.PostAsync( url, new FormUrlEncodedContent( fields ) ).Result )
					return response.IsSuccessStatusCode;
			}
			catch( Exception e )
			{
				logger.Error( "could not post to " + url + ": " + e.Message );
				return false;
			}
		}
	}
}
