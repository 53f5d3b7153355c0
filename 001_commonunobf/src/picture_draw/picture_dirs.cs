using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Layout;

namespace common.picture_draw
{
	// The app's own folders, all under the local application-data folder; each ends with a separator
	// and is created when first asked for.
	public class picture_dirs
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static picture_dirs inst { get; } = new picture_dirs();

		// main window active; background work may look at it
		public bool is_active { get; set; } = true;

		public string local_dir => sub_dir( "" );
		public string local_kits_dir => sub_dir( @"kits\" );
		public string local_my_devices_dir => sub_dir( @"my_devices\" );
		public string local_sample_album_dir => sub_dir( @"sample_album\" );
		public string temp_copy_dir => sub_dir( @"temp_copy\" );
		public string facebook_dir => sub_dir( @"share\facebook\" );
		public string twitter_dir => sub_dir( @"share\twitter\" );
		public string logs_dir => sub_dir( @"logs\" );

		// Logs go to a daily rolling file in logs_dir (the start-up code calls this once).
		public void configure_logs()
		{
			var layout = new PatternLayout( "%date [%thread] %-5level %logger - %message%newline" );
			layout.ActivateOptions();
			var appender = new RollingFileAppender
			{
				File = logs_dir + "app.log",
				AppendToFile = true,
				RollingStyle = RollingFileAppender.RollingMode.Date,
				MaxSizeRollBackups = 10,
				StaticLogFileName = true,
				Layout = layout,
			};
			appender.ActivateOptions();
			log4net.Config.BasicConfigurator.Configure( appender );
		}

		// Copies the log files (also the one being written) to a fresh folder; show = open that folder.
		public void send_logs( bool show )
		{
			try
			{
				var dir = sub_dir( @"logs_to_send\" );
				foreach( var old in Directory.EnumerateFiles( dir ) )
					File.Delete( old );
				foreach( var f in Directory.EnumerateFiles( logs_dir ) )
					using( var src = new FileStream( f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
					using( var dst = File.Create( dir + Path.GetFileName( f ) ) )
						src.CopyTo( dst );
				if( show )
					Process.Start( "explorer.exe", "\"" + dir + "\"" );
			}
			catch( Exception e )
			{
				logger.Error( "could not collect the logs: " + e.Message );
			}
		}

		string sub_dir( string name )
		{
			var dir = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + @"\phot-awe\" + name;
			if( !Directory.Exists( dir ) )
				Directory.CreateDirectory( dir );
			return dir;
		}
	}
}
