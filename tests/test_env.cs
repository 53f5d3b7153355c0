using System;
using System.IO;
using Xunit;

// The app's singletons (settings, caches, folders) are shared by the whole test run: one test at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace tests
{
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

		// a new empty folder for one test
		public static string new_folder( string name )
		{
			var dir = Path.Combine( root_, name + "_" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) );
			Directory.CreateDirectory( dir );
			return dir;
		}
	}
}
