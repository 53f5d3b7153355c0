using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using common.global_sett;
using common.picture_draw;
using log4net;

namespace common.util
{
	// Self-update. The update address (sett.update_url) answers with one line: "<version> <kit url>",
	// e.g. "1.2.4 https://host/kits/kit1.2.4.msi". No address or no answer means no update.
	public static class latest_version
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		// Fills kit (file name "kit<major.minor.build>.msi"; the start-up code reads any *.msi) and url
		// when a newer version is offered and not yet downloaded; leaves url "" otherwise.
		public static void check_run_setup_kit( ref string kit, ref string url )
		{
			url = "";
			var address = sett.inst.update_url;
			if( string.IsNullOrWhiteSpace( address ) )
				return;
			try
			{
				string answer;
				using( var client = new HttpClient { Timeout = TimeSpan.FromSeconds( 30 ) } )
					answer = client.GetStringAsync( address ).Result.Trim();
				var parts = answer.Split( new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
				Version offered;
				if( parts.Length < 2 || !Version.TryParse( parts[ 0 ], out offered ) )
				{
					logger.Error( "unexpected update answer: " + answer );
					return;
				}
				offered = new Version( offered.Major, offered.Minor, Math.Max( offered.Build, 0 ) );
				var current = new Version( common_util.version() );
				if( new Version( offered.Major, offered.Minor, offered.Build, 0 ) <= current )
					return;
				var name = "kit" + offered + ".msi";
				if( File.Exists( picture_dirs.inst.local_kits_dir + name ) )
					return;
				kit = name;
				url = parts[ 1 ];
			}
			catch( Exception e )
			{
				logger.Info( "no update information: " + e.Message );
			}
		}

		// Downloads the kit into the kits folder (blocking). The file gets its .msi name only when
		// complete; true when the kit is there.
		public static bool load_setup_kit( string url, string kit )
		{
			var path = picture_dirs.inst.local_kits_dir + kit;
			var part = path + ".part";
			try
			{
				using( var client = new HttpClient { Timeout = TimeSpan.FromMinutes( 30 ) } )
				using( var stream = client.GetStreamAsync( url ).Result )
				using( var file = File.Create( part ) )
					stream.CopyTo( file );
				if( File.Exists( path ) )
					File.Delete( path );
				File.Move( part, path );
				logger.Info( "downloaded setup kit " + path );
				return true;
			}
			catch( Exception e )
			{
				logger.Error( "could not download the setup kit from " + url + ": " + e.Message );
				try
				{
					File.Delete( part );
				}
				catch
				{
				}
				return false;
			}
		}

		// Starts the installer on the kit.
		public static void run_autoupdate_kit( string kit_path )
		{
			try
			{
				Process.Start( "msiexec.exe", "/i \"" + kit_path + "\" /passive" );
			}
			catch( Exception e )
			{
				logger.Error( "could not run the setup kit " + kit_path + ": " + e.Message );
			}
		}
	}
}
