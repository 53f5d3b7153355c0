using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The app's singletons (settings, caches, folders) are shared by the whole test run: one test at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]
// The test framework is made before any test class (whose field initialisers may reach the singletons): it
// redirects the local application-data folder first.
[assembly: TestFramework( "tests.test_env_framework", "tests" )]

namespace tests
{
	public class test_env_framework : XunitTestFramework
	{
		public test_env_framework( IMessageSink sink ) : base( sink )
		{
			RuntimeHelpers.RunClassConstructor( typeof( test_env ).TypeHandle );
		}
	}

	// Points the local application-data folder (where the app keeps its settings and caches) at a temporary
	// folder, once per test run, before any singleton reads it; gives each test its own scratch folder.
	static class test_env
	{
		static readonly string root_ = Path.Combine( Path.GetTempPath(), "brinorix_tests_" + Guid.NewGuid().ToString( "N" ) );

		static test_env()
		{
			Directory.CreateDirectory( root_ );
			Environment.SetEnvironmentVariable( "XDG_DATA_HOME", Path.Combine( root_, "local_app_data" ) );
			Environment.SetEnvironmentVariable( "LOCALAPPDATA", Path.Combine( root_, "local_app_data" ) );
			Directory.CreateDirectory( Path.Combine( root_, "local_app_data" ) );
		}

		public static string local_app_data
		{
			get { return Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ); }
		}

		// a picture file: the PNG signature and header, all the cache reads
		public static string png( string path, int width, int height )
		{
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }
				.Concat( BitConverter.GetBytes( width ).Reverse() ).Concat( BitConverter.GetBytes( height ).Reverse() )
				.Concat( new byte[] { 8, 6, 0, 0, 0 } );
			File.WriteAllBytes( path, bytes.ToArray() );
			return path;
		}

		// a new empty folder for one test
		public static string new_folder( string name )
		{
			var dir = Path.Combine( root_, name + "_" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) );
			Directory.CreateDirectory( dir );
			return dir;
		}
	}
}
