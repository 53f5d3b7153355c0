/*
 * Tests the shared settings object, the feature counters, the statistics events, the setup-kit
 * download, the dispatcher helpers and file export. xUnit builds a new instance for each test, so
 * each test gets a fresh folder from test_env.new_folder. Tests that change sett.inst or the
 * registry note the old values first and put them back in finally, because every test shares that
 * state. The statistics test reads what the Mixpanel stub logs: one line "mixpanel event name:
 * key=value, ..." per Track call, with the super properties first. The download test serves files
 * from a local HttpListener, and the dispatcher test runs this thread's dispatcher through
 * pump_until.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using common.global_sett;
using common.util;
using common_unobf;
using log4net.Appender;
using Microsoft.Win32;
using Xunit;

namespace tests
{
	// Settings, feature counts, the statistics events of mixpanel.cs and the dispatcher helpers.
	public class core_tests
	{
		readonly string dir_;

		public core_tests()
		{
			dir_ = test_env.new_folder( "core" );
		}

		[Fact]
		public void changed_setting_is_announced_saved_and_loaded_back()
		{
			var s = sett.inst;
			// The three values this test changes are kept here and written back in finally, since
			// sett.inst is shared by every test.
			var old = Tuple.Create( s.pics_per_row, s.folder_shortcuts, s.left_pane );
			var names = new List<string>();
			PropertyChangedEventHandler on_change = ( o, e ) => names.Add( e.PropertyName );
			s.PropertyChanged += on_change;
			try
			{
				s.pics_per_row = old.Item1 + 3;
				s.pics_per_row = old.Item1 + 3;                  // same value: no event
				s.folder_shortcuts = new List<string> { @"c:\pics" };
				s.left_pane = left_pane_type.timeline;
				// Saving makes the file at sett.settings_file hold the changed values that
				// sett.load reads back below.
				sett_util.save_settings();

				Assert.Equal( new[] { "pics_per_row", "folder_shortcuts", "left_pane" }, names );
				var loaded = sett.load( sett.settings_file );
				// A settings file that exists and parses is not a first run; the next test checks
				// the missing and damaged cases.
				Assert.False( loaded.first_time );
				Assert.Equal( old.Item1 + 3, loaded.pics_per_row );
				Assert.Equal( new[] { @"c:\pics" }, loaded.folder_shortcuts );
				Assert.Equal( left_pane_type.timeline, loaded.left_pane );
			}
			finally
			{
				s.PropertyChanged -= on_change;
				s.pics_per_row = old.Item1;
				s.folder_shortcuts = old.Item2;
				s.left_pane = old.Item3;
			}
		}

		[Fact]
		public void missing_or_damaged_settings_file_gives_the_defaults()
		{
			var missing = sett.load( Path.Combine( dir_, "none.json" ) );
			var damaged_file = Path.Combine( dir_, "damaged.json" );
			// The JSON breaks off inside an array, so it can't be parsed; its pics_per_row of 12
			// must not survive, and the default 7 is expected instead.
			File.WriteAllText( damaged_file, "{ \"pics_per_row\": 12, \"main_pic_size\": [" );
			var damaged = sett.load( damaged_file );

			foreach( var s in new[] { missing, damaged } )
			{
				Assert.True( s.first_time );
				Assert.Equal( 7, s.pics_per_row );
				Assert.Equal( zoom_factor_type.one_and_a_half, s.zoom_factor_type );
				Assert.Empty( s.folder_shortcuts );
			}
		}

		[Fact]
		public void app_side_feature_names_count_under_the_reported_z_names()
		{
			// Counts are read first and compared as differences, because the shared features
			// object may already hold counts from other tests.
			var f = sett.inst.features;
			var sort = f.get( feature_type.z10_edit_sort );
			var zoom = f.get( feature_type.z07_zoom );

			// sort is an app-side name that is counted under z10_edit_sort, so two adds raise that
			// count by 2; hover_zoom is counted under its own name and leaves z07_zoom unchanged.
			f.add( feature_type.sort );
			f.add( feature_type.sort );
			f.add( feature_type.hover_zoom );

			Assert.Equal( sort + 2, f.get( feature_type.z10_edit_sort ) );
			Assert.Equal( zoom, f.get( feature_type.z07_zoom ) );   // a feature of its own
			Assert.Equal( 1, f.get( feature_type.hover_zoom ) );
		}

		[Fact]
		public void statistics_events_carry_the_settings_and_counts()
		{
			// The MemoryAppender collects every log line, including the one the Mixpanel stub
			// writes for each event, and the checks below search those lines.
			var log = new MemoryAppender();
			log4net.Config.BasicConfigurator.Configure( log );
			var old_count = sett.inst.pic_count;
			var old_email = sett.inst.user_email;
			sett.inst.pic_count = 1234;
			sett.inst.user_email = "me@example.org";
			sett.inst.features.add( feature_type.slideshow );

			// send_start_stats counts the run in the registry; the value is put back afterwards
			var run_index = new registry_int( "HKCU/Software/phot-awe/run-index" );
			// had_key decides the cleanup: an existing key gets its old index back, and a key this
			// test created is deleted with its subtree.
			var had_key = Registry.CurrentUser.OpenSubKey( @"Software\phot-awe" ) != null;
			var old_index = run_index.get();
			// This is taken before sending, so every event time must fall between it and a minute
			// later.
			var sent_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			try
			{
				mixpanel.send_start_stats( "uninstall" );
				Assert.Equal( old_index + 1, run_index.get() );
				mixpanel.send_close_stats();
				mixpanel.send_question_answered( "why", "because" );
				mixpanel.send_subscribe_stats();
			}
			finally
			{
				sett.inst.pic_count = old_count;
				sett.inst.user_email = old_email;
				if( had_key )
					run_index.set( old_index );
				else
					Registry.CurrentUser.DeleteSubKeyTree( @"Software\phot-awe", false );
			}

			var lines = log.GetEvents().Select( e => e.RenderedMessage ).ToList();
			// Single also fails the test when an event was logged twice or not at all.
			string evt( string name ) => lines.Single( l => l.StartsWith( "mixpanel event " + name + ":" ) );
			Assert.Contains( "run_type=uninstall", evt( "start_app" ) );
			Assert.Contains( "pic_count=1234", evt( "start_app" ) );
			Assert.Contains( "email=me@example.org", evt( "start_app" ) );
			Assert.Contains( "z19_slideshow=" + sett.inst.features.get( feature_type.z19_slideshow ), evt( "start_app" ) );
			Assert.Contains( "distinct_id=" + fingerprint.value(), evt( "close_app" ) );
			// event times are Unix seconds
			foreach( var name in new[] { "start_app", "close_app", "question", "subscribe" } )
				Assert.InRange( long.Parse( System.Text.RegularExpressions.Regex.Match( evt( name ), @"\btime=(\d+)" ).Groups[ 1 ].Value ), sent_at, sent_at + 60 );
			Assert.Contains( "question=why, answer=because", evt( "question" ) );
			Assert.Contains( "email=me@example.org", evt( "subscribe" ) );
			// Contains on the list of lines needs one line exactly equal to this text, not merely
			// one that includes it.
			Assert.Contains( "could not send subscribe as email", lines );
		}

		[Fact]
		public void a_setup_kit_counts_as_downloaded_only_once_its_file_is_there()
		{
			// Listening on port 0 lets the system pick a free port; the listener is stopped at
			// once and its port is reused for the HttpListener prefix.
			var port = new System.Net.Sockets.TcpListener( System.Net.IPAddress.Loopback, 0 );
			port.Start();
			var url = "http://localhost:" + ( (System.Net.IPEndPoint)port.LocalEndpoint ).Port + "/";
			port.Stop();
			var server = new System.Net.HttpListener();
			server.Prefixes.Add( url );
			server.Start();
			// The server answers every request with the same three bytes, status 200 for /kit and
			// 404 otherwise, so only the status tells success from failure. IsBackground keeps the
			// endless loop from holding the process open.
			new Thread( () =>
			{
				for( var c = server.GetContext(); ; c = server.GetContext() )
				{
					c.Response.StatusCode = c.Request.Url.AbsolutePath == "/kit" ? 200 : 404;
					c.Response.Close( new byte[] { 1, 2, 3 }, false );
				}
			} ) { IsBackground = true }.Start();
			var kits = common.picture_draw.picture_dirs.inst.local_kits_dir;
			try
			{
				// A 404 must give false and leave no file starting with the kit name, so a failed
				// download never counts as present.
				Assert.False( latest_version.load_setup_kit( url + "gone", "kit9.9.8.msi" ) );
				Assert.Empty( Directory.GetFiles( kits, "kit9.9.8*" ) );
				Assert.True( latest_version.load_setup_kit( url + "kit", "kit9.9.9.msi" ) );
				// kits and the file name are joined without a separator, so this relies on
				// local_kits_dir ending in one.
				Assert.Equal( 3, new FileInfo( kits + "kit9.9.9.msi" ).Length );
			}
			finally
			{
				server.Close();
				File.Delete( kits + "kit9.9.9.msi" );
			}
		}

		[Fact]
		public void postponed_actions_and_timers_run_on_the_dispatcher_when_due()
		{
			var thread = Thread.CurrentThread.ManagedThreadId;
			var watch = Stopwatch.StartNew();
			long postponed_at = -1;
			// The action records the elapsed time only when it runs on this thread; on any other
			// thread it writes -2, which fails the range check below.
			common_util.postpone( () => postponed_at = Thread.CurrentThread.ManagedThreadId == thread ? watch.ElapsedMilliseconds : -2, 200 );
			var polls = 0;
			var until_runs = 0;
			// The condition is polled every 20 ms and first holds on the third poll; after that
			// the action must run once and polling must stop.
			common_util.postpone_until( () => ++until_runs, 20, () => ++polls >= 3 );
			var ticks = 0;
			var timer = common_util.new_dispatcher_timer( 30, () => ++ticks, Dispatcher.CurrentDispatcher, "test" );

			Assert.Equal( -1, postponed_at );                 // nothing runs before the dispatcher does
			pump_until( () => postponed_at != -1 && until_runs > 0 && ticks >= 3 );
			var polls_when_run = polls;
			// A further 150 ms of pumping gives a second run or an extra poll time to show up.
			pump_until( () => false, 150 );
			timer.Stop();

			Assert.InRange( postponed_at, 150, 5000 );
			Assert.Equal( 1, until_runs );
			Assert.Equal( 3, polls_when_run );
			Assert.Equal( 3, polls );                          // no polling once it ran
			Assert.True( ticks >= 3 );
		}

		// runs the dispatcher of this thread until done() or the timeout; a helper thread posts the check,
		// so a wake-up that Mono's dispatcher loses can't stall the frame
		static void pump_until( Func<bool> done, int timeout_ms = 5000 )
		{
			var frame = new DispatcherFrame();
			var dispatcher = Dispatcher.CurrentDispatcher;
			var watch = Stopwatch.StartNew();
			var waker = new Thread( () =>
			{
				// The waker also gives up 5 seconds past the timeout, in case its posted checks
				// never run.
				while( frame.Continue && watch.ElapsedMilliseconds < timeout_ms + 5000 )
				{
					Thread.Sleep( 10 );
					dispatcher.BeginInvoke( DispatcherPriority.Background, new Action( () =>
					{
						// Ending the frame makes PushFrame return on the test thread.
						if( done() || watch.ElapsedMilliseconds > timeout_ms )
							frame.Continue = false;
					} ) );
				}
			} ) { IsBackground = true };
			waker.Start();
			Dispatcher.PushFrame( frame );
		}

		[Fact]
		public void export_copies_the_selection_into_the_folder_and_skips_files_that_fail()
		{
			var to = test_env.new_folder( "export" );
			var a = Path.Combine( dir_, "a.jpg" );
			File.WriteAllText( a, "a" );
			// The missing source is skipped and the other file is copied, so the count is 1, not
			// 2.
			Assert.Equal( 1, common_util.copy_files_to_dir( new[] { Path.Combine( dir_, "missing.jpg" ), a }, to ) );
			Assert.Equal( "a", File.ReadAllText( Path.Combine( to, "a.jpg" ) ) );
			// a file of that name already there stays as it is
			Assert.Equal( 0, common_util.copy_files_to_dir( new[] { a }, to ) );
		}
	}
}
