/*
 * Tests of the picture cache singleton. Picture files are written here byte by byte: PNG through
 * test_env, plus BMP, GIF and a JPEG with an EXIF block. The tests check the size, angle and GPS
 * read from them, which files count as valid, and the save and load through the local
 * application-data folder. They also cover the one-at-a-time save action and the update and clear
 * of changed and removed files. The constructor calls init() before every test, because the
 * singleton lives for the whole test run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using picture_cache;
using picture_cache.util;
using Xunit;

namespace tests
{
	// 004: picture info from file headers and EXIF, the validity rules, and the cache across runs.
	public class picture_cache_tests
	{
		readonly string dir_;
		readonly picture_cache_collection cache_ = picture_cache_collection.inst;

		public picture_cache_tests()
		{
			dir_ = test_env.new_folder( "cache" );
			cache_.init();
		}

		// --- pictures made here ---

		static byte[] be16( int v ) { return new[] { (byte)( v >> 8 ), (byte)v }; }
		/// <summary>
		/// Big-endian, most significant byte first, as JPEG segment lengths and dimensions are
		/// written.
		/// </summary>
		static byte[] be32( int v ) { return new[] { (byte)( v >> 24 ), (byte)( v >> 16 ), (byte)( v >> 8 ), (byte)v }; }

		string write( string name, params byte[][] parts )
		{
			var path = Path.Combine( dir_, name );
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			// The parts are joined in order into one file, and any folder named in the path is
			// created first.
			File.WriteAllBytes( path, parts.SelectMany( p => p ).ToArray() );
			return path;
		}

		string png( string name, int w, int h )
		{
			return test_env.png( Path.Combine( dir_, name ), w, h );
		}

		string bmp( string name, int w, int h )
		{
			// "BM" and 16 zero bytes put the little-endian 32-bit width at offset 18 and the
			// height right after it.
			return write( name, Encoding.ASCII.GetBytes( "BM" ), new byte[ 16 ], BitConverter.GetBytes( w ), BitConverter.GetBytes( h ), new byte[ 28 ] );
		}

		string gif( string name, int w, int h )
		{
			// After the 6-byte signature come the 16-bit little-endian width and height.
			return write( name, Encoding.ASCII.GetBytes( "GIF89a" ), BitConverter.GetBytes( (short)w ), BitConverter.GetBytes( (short)h ), new byte[ 7 ] );
		}

		// JPEG with an APP1 EXIF block (little-endian TIFF): IFD0 holds Orientation 6 and, with gps, a GPS IFD
		// pointer; the GPS IFD holds 48°51'30" N, 2°17'40" W.
		string jpeg( string name, int w, int h, bool gps = true )
		{
			var tiff = new MemoryStream();
			var t = new BinaryWriter( tiff );
			Action<int, int, int, int> entry = ( tag, type, count, value ) => { t.Write( (short)tag ); t.Write( (short)type ); t.Write( count ); t.Write( value ); };
			t.Write( Encoding.ASCII.GetBytes( "II" ) ); t.Write( (short)42 ); t.Write( 8 );
			// IFD0 starts at offset 8, just after the header, with an entry count of 2, or 1
			// without GPS.
			t.Write( (short)( gps ? 2 : 1 ) ); entry( 0x0112, 3, 1, 6 );
			// The 38 is 8 for the header, 2 for the count, two 12-byte entries and 4 for the
			// next-IFD link, so the GPS IFD starts right after IFD0.
			if( gps ) entry( 0x8825, 4, 1, 38 );
			t.Write( 0 );
			if( gps )
			{
				// The GPS IFD at 38 takes 2 + 4×12 + 4 = 54 bytes, so the latitude rationals start
				// at 92 and the longitude rationals 24 bytes later, at 116.
				t.Write( (short)4 ); entry( 1, 2, 2, 'N' ); entry( 2, 5, 3, 92 ); entry( 3, 2, 2, 'W' ); entry( 4, 5, 3, 116 ); t.Write( 0 );
				// Each rational is a numerator over 1: 48 + 51/60 + 30/3600 = 48.858333, which the
				// test asserts.
				foreach( var v in new[] { 48, 51, 30, 2, 17, 40 } ) { t.Write( v ); t.Write( 1 ); }
			}
			t.Flush();
			var exif = Encoding.ASCII.GetBytes( "Exif\0\0" ).Concat( tiff.ToArray() ).ToArray();
			// The segment length counts its own two bytes, hence exif.Length + 2, and height is
			// written before width.
			return write( name, new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 }, be16( exif.Length + 2 ), exif,
				new byte[] { 0xFF, 0xC0 }, be16( 17 ), new byte[] { 8 }, be16( h ), be16( w ), new byte[] { 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 },
				new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 0x3F, 0, 0xFF, 0xD9 } );
		}

		/// <summary>
		/// Cache keys are compared in this form: lower case with backslash separators.
		/// </summary>
		static string key( string path ) { return path.ToLower().Replace( "/", "\\" ); }

		// --- tests ---

		[Fact]
		public void file_info_reads_size_angle_and_gps_of_each_format()
		{
			Assert.Equal( new Size( 640, 480 ), cache_.file_info_fully_computed( png( "a.png", 640, 480 ) ).size );
			Assert.Equal( new Size( 800, 600 ), cache_.file_info_fully_computed( bmp( "b.bmp", 800, 600 ) ).size );
			Assert.Equal( new Size( 300, 200 ), cache_.file_info_fully_computed( gif( "c.gif", 300, 200 ) ).size );

			var j = cache_.file_info_fully_computed( jpeg( "d.jpg", 4000, 3000 ) );
			Assert.Equal( new Size( 4000, 3000 ), j.size );
			// EXIF orientation 6 is read as a default angle of 90.
			Assert.Equal( 90, j.default_angle );
			Assert.Equal( 48.858333, j.gps_location.latitude, 5 );
			// The 'W' reference makes the longitude negative.
			Assert.Equal( -2.294444, j.gps_location.longitude, 5 );
			Assert.True( j.full_info_computed );

			// a missing file gets the 1x1 "not valid" info
			var missing = cache_.file_info( Path.Combine( dir_, "none.jpg" ) );
			// file_info on a file that does not exist returns INVALID_SIZE and no full info,
			// without throwing.
			Assert.Equal( picture_cache_collection.INVALID_SIZE, missing.size );
			Assert.False( missing.full_info_computed );
		}

		[Fact]
		public void ratio_and_minimum_size_rules_decide_validity()
		{
			// a wide JPEG and a small PNG, neither with GPS, must not keep the 1600x900 placeholder
			var good = png( "good.png", 640, 480 );
			var wide = jpeg( "wide.jpg", 4000, 150, false );
			var small = png( "small.png", 170, 400 );
			var nested = png( "sub/nested.png", 640, 480 );
			// beside the folder, its name starting with the folder's
			var sibling = test_env.png( dir_ + "s.png", 640, 480 );
			foreach( var f in new[] { good, wide, small, nested, sibling } )
				cache_.file_info_fully_computed( f );
			// The rejected wide file still reports its real size, so validity is judged apart from
			// the stored size.
			Assert.Equal( new Size( 4000, 150 ), cache_.file_info( wide ).size );

			// Only good.png is listed: nested sits in a subfolder, sibling only shares the folder
			// name as a prefix, and wide and small fail the ratio and minimum-size rules.
			Assert.Equal( new[] { key( good ) }, cache_.cached_files_in_folder( dir_ ).Keys.ToArray() );
			// The "\\" suffix keeps the sibling out, since its path starts with the folder's name.
			var valid = cache_.all_valid_files().Keys.Where( k => k.StartsWith( key( dir_ ) + "\\" ) ).OrderBy( k => k );
			Assert.Equal( new[] { key( good ), key( nested ) }, valid.ToArray() );
			var by_folder = cache_.all_valid_files_by_locase_folder();
			// grouped by the stored key's folder as the platform's Path reads it
			Assert.Equal( key( good ), by_folder[ Path.GetDirectoryName( key( good ) ).ToLower() ].Single().Item1 );
		}

		[Fact]
		public void cache_is_saved_and_loaded_again_and_force_save_is_found()
		{
			var j = jpeg( "e.jpg", 1200, 900 );
			var p = png( "f.png", 500, 400 );
			cache_.file_info_fully_computed( j );
			cache_.file_info_fully_computed( p );
			// force_save with a path spelt otherwise lands under file_info's key
			var other = Path.Combine( dir_, "G.PNG" ).Replace( "/", "\\" );
			// The same info is stored under an upper-case name, and it is read back below under
			// "g.png".
			cache_.force_save( other, cache_.file_info( p ) );
			cache_.save_sync();

			// Saved cache files live under phot-awe/picture_cache in the redirected local
			// application-data folder.
			var folder = Path.Combine( test_env.local_app_data, "phot-awe", "picture_cache" );
			Assert.NotEmpty( Directory.GetFiles( folder, "pictures_*.txt" ) );

			// a second collection (as in the next run) loads the same folder
			var next = (picture_cache_collection)Activator.CreateInstance( typeof( picture_cache_collection ), true );
			next.init();
			var loaded = next.file_info( j );
			Assert.Equal( new Size( 1200, 900 ), loaded.size );
			Assert.Equal( 48.858333, loaded.gps_location.latitude, 5 );
			Assert.Equal( new Size( 500, 400 ), next.file_info( Path.Combine( dir_, "g.png" ) ).size );
			Assert.Contains( key( j ), next.cached_files_with_location().Keys );
			// Only the JPEG carries GPS, so the PNG is not listed with a location.
			Assert.DoesNotContain( key( p ), next.cached_files_with_location().Keys );
		}

		[Fact]
		public void cache_saves_run_one_at_a_time_and_again_after_one_failed()
		{
			int running = 0, most = 0, runs = 0;
			var fail = true;
			// The first call throws and later calls sleep 50 ms, so two saves running at once
			// would overlap.
			var save = new waitable_action( () =>
			{
				if( fail )
				{
					fail = false;
					throw new IOException( "disk full" );
				}
				var now = Interlocked.Increment( ref running );
				// The lock keeps the read-compare-write of most from racing between threads.
				lock( this ) most = Math.Max( most, now );
				Thread.Sleep( 50 );
				Interlocked.Decrement( ref running );
				Interlocked.Increment( ref runs );
			}, "save" );
			save.do_action_sync();
			// The first call's IOException does not escape do_action_sync, and the second call
			// runs the save once.
			save.do_action_sync();
			Assert.Equal( 1, runs );

			// callers at the same moment share the running save
			for( var round = 0; round < 10; round++ )
			{
				// The barrier releases all 16 threads together, so their calls really do overlap.
				var start = new Barrier( 16 );
				var callers = Enumerable.Range( 0, 16 ).Select( i => new Thread( () => { start.SignalAndWait(); save.do_action_sync(); } ) { IsBackground = true } ).ToList();
				callers.ForEach( t => t.Start() );
				// Each caller must finish within 10 s, so a save that never completes makes the
				// test fail.
				Assert.All( callers, t => Assert.True( t.Join( 10000 ) ) );
			}
			// A peak of 1 means no two runs of the action ever overlapped.
			Assert.Equal( 1, most );
		}

		[Fact]
		public void update_recomputes_changed_files_drops_removed_ones_and_clear_empties()
		{
			var changed = png( "h.png", 640, 480 );
			var removed = png( "i.png", 640, 480 );
			cache_.file_info_fully_computed( changed );
			cache_.file_info_fully_computed( removed );
			png( "h.png", 1024, 768 );
			// The write time is moved a minute ahead so it differs from the time seen when h.png
			// was first cached.
			File.SetLastWriteTime( changed, DateTime.Now.AddMinutes( 1 ) );
			File.Delete( removed );

			cache_.update_sync();
			Assert.Equal( new Size( 1024, 768 ), cache_.file_info( changed ).size );
			// a removed file is dropped, and reads back as not valid
			Assert.DoesNotContain( key( removed ), cache_.all_valid_files().Keys );
			Assert.Equal( picture_cache_collection.INVALID_SIZE, cache_.file_info( removed ).size );

			cache_.clear();
			Assert.DoesNotContain( cache_.all_valid_files().Keys, k => k.StartsWith( key( dir_ ) ) );
			// the emptied cache is what the next run loads
			cache_.save_sync();
			var next = (picture_cache_collection)Activator.CreateInstance( typeof( picture_cache_collection ), true );
			next.init();
			Assert.DoesNotContain( next.all_valid_files().Keys, k => k.StartsWith( key( dir_ ) ) );
			// After clear the old instance also reports no full info for a file it had computed.
			Assert.False( cache_.file_info( changed ).full_info_computed );
		}
	}
}
