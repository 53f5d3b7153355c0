/*
 * Lists the applications registered to open .jpg files and launches one on a picture.
 * open_with_list gathers shell open commands: first the user's chosen ProgId, else the class
 * default, then the OpenWithList programs under the user and class roots. It then expands
 * environment variables, drops commands whose program file is missing or already listed, and gives
 * each entry a name and a cached .png icon. open_with_app later splits the stored command with
 * exe_of and args_of and puts the quoted file path in place of %1 or %L.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using common.picture_draw;
using log4net;
using Microsoft.Win32;

namespace common.util
{
	// An application that can open pictures.
	public class open_with_entry
	{
		public string friendly_name { get; internal set; } = "";
		// a .png of the application's icon, or ""
		public string icon_path { get; internal set; } = "";
		// the shell command, with %1 for the file
		internal string command = "";
	}

	// The applications registered for .jpg pictures (the default one first), and launching them.
	public static class open_with_util
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		const string EXT = ".jpg";

		public static IReadOnlyList<open_with_entry> open_with_list()
		{
			var commands = new List<string>();
			try
			{
				// UserChoice holds the user's own default ProgId; without it, the default value of
				// the .jpg class key names the ProgId.
				var prog_id = read( Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + EXT + @"\UserChoice", "ProgId" );
				if( prog_id == "" )
					prog_id = read( Registry.ClassesRoot, EXT, "" );
				if( prog_id != "" )
					commands.Add( read( Registry.ClassesRoot, prog_id + @"\shell\open\command", "" ) );

				var apps = new List<string>();
				using( var key = Registry.CurrentUser.OpenSubKey( @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + EXT + @"\OpenWithList" ) )
					if( key != null )
						apps.AddRange( key.GetValueNames().Where( n => n.Length == 1 ).Select( n => key.GetValue( n )?.ToString() ?? "" ) );
				using( var key = Registry.ClassesRoot.OpenSubKey( EXT + @"\OpenWithList" ) )
					if( key != null )
						apps.AddRange( key.GetSubKeyNames() );
				// Only .exe names are looked up under Applications; other entries are skipped.
				foreach( var app in apps.Where( a => a.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) ) )
					commands.Add( read( Registry.ClassesRoot, @"Applications\" + app + @"\shell\open\command", "" ) );
			}
			catch( Exception e )
			{
				logger.Error( "could not read the open-with list: " + e.Message );
			}

			var list = new List<open_with_entry>();
			foreach( var command in commands.Where( c => c != "" ) )
			{
				var exe = Environment.ExpandEnvironmentVariables( exe_of( command ) );
				// The listed commands are already expanded, so a program that appears again (for
				// example the default app in an OpenWithList) is dropped and the default stays
				// first.
				if( !File.Exists( exe ) || list.Any( e => string.Equals( exe_of( e.command ), exe, StringComparison.OrdinalIgnoreCase ) ) )
					continue;
				list.Add( new open_with_entry
				{
					command = Environment.ExpandEnvironmentVariables( command ),
					friendly_name = friendly_name_of( exe ),
					icon_path = icon_of( exe ),
				} );
			}
			return list;
		}

		// Opens the first of the files with the application (viewers browse the rest of the folder).
		public static void open_with_app( open_with_entry app, IReadOnlyList<string> files )
		{
			if( files.Count == 0 )
				return;
			try
			{
				var exe = exe_of( app.command );
				var args = args_of( app.command );
				var file = "\"" + files[ 0 ] + "\"";
				// The quotes around the placeholders are removed first so the file's own quotes
				// are not doubled, and %* is dropped. For example, "C:\v.exe" "%1" has the
				// arguments "%1", which become %1 and then "C:\a.jpg". With no placeholder, the
				// file is appended.
				args = args.Replace( "\"%1\"", "%1" ).Replace( "\"%L\"", "%L" ).Replace( "%*", "" );
				if( args.Contains( "%1" ) || args.Contains( "%L" ) )
					args = args.Replace( "%1", file ).Replace( "%L", file );
				else
					args += " " + file;
				Process.Start( exe, args );
			}
			catch( Exception e )
			{
				logger.Error( "could not open with " + app.friendly_name + ": " + e.Message );
			}
		}

		// the program of a shell command: quoted, or up to ".exe"
		static string exe_of( string command )
		{
			command = command.Trim();
			if( command.StartsWith( "\"" ) )
			{
				// "C:\P\v.exe" /x gives C:\P\v.exe; with no closing quote, the whole command with
				// its quotes trimmed is used.
				var end = command.IndexOf( '"', 1 );
				return end > 0 ? command.Substring( 1, end - 1 ) : command.Trim( '"' );
			}
			var exe_end = command.IndexOf( ".exe", StringComparison.OrdinalIgnoreCase );
			// Unquoted, the program runs up to and including the first ".exe", so C:\v.exe %1
			// gives C:\v.exe; with no ".exe", the whole command is returned.
			return exe_end > 0 ? command.Substring( 0, exe_end + 4 ) : command;
		}

		// what follows the program in a shell command
		static string args_of( string command )
		{
			command = command.Trim();
			var exe = exe_of( command );
			// The 2 covers both quotes around a quoted program; Math.Min keeps Substring in range
			// when the closing quote is missing.
			var exe_length = command.StartsWith( "\"" ) ? Math.Min( exe.Length + 2, command.Length ) : exe.Length;
			return command.Substring( exe_length ).Trim();
		}

		static string friendly_name_of( string exe )
		{
			var name = read( Registry.ClassesRoot, @"Applications\" + Path.GetFileName( exe ), "FriendlyAppName" );
			// A name starting with "@" is an indirect resource reference, not readable text, so
			// the file's version description or base name is used instead.
			if( name != "" && !name.StartsWith( "@" ) )
				return name;
			var description = FileVersionInfo.GetVersionInfo( exe ).FileDescription;
			return string.IsNullOrWhiteSpace( description ) ? Path.GetFileNameWithoutExtension( exe ) : description;
		}

		// The exe's icon saved once as a .png in the local folder; "" if it has none.
		static string icon_of( string exe )
		{
			// The cache is keyed by the program's base name only, and an existing .png is reused
			// without extracting the icon again.
			var png = picture_dirs.inst.local_dir + @"icons\" + Path.GetFileNameWithoutExtension( exe ) + ".png";
			if( File.Exists( png ) )
				return png;
			var icon = IntPtr.Zero;
			try
			{
				icon = ExtractIcon( IntPtr.Zero, exe, 0 );
				// ExtractIcon returns 0 when there is no icon and 1 when the file is not an
				// executable or icon file; neither value is a handle.
				if( icon == IntPtr.Zero || icon == ( IntPtr )1 )
					return "";
				var source = Imaging.CreateBitmapSourceFromHIcon( icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
				Directory.CreateDirectory( Path.GetDirectoryName( png ) );
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add( BitmapFrame.Create( source ) );
				using( var file = File.Create( png ) )
					encoder.Save( file );
				return png;
			}
			catch( Exception e )
			{
				logger.Error( "no icon for " + exe + ": " + e.Message );
				return "";
			}
			finally
			{
				// Only a real icon handle is freed, after the .png has been written or the attempt
				// has failed.
				if( icon != IntPtr.Zero && icon != ( IntPtr )1 )
					DestroyIcon( icon );
			}
		}

		static string read( RegistryKey root, string key_path, string name )
		{
			using( var key = root.OpenSubKey( key_path ) )
				return key?.GetValue( name )?.ToString() ?? "";
		}

		[DllImport( "shell32.dll", CharSet = CharSet.Unicode )]
		static extern IntPtr ExtractIcon( IntPtr instance, string exe, int index );

		[DllImport( "user32.dll" )]
		static extern bool DestroyIcon( IntPtr icon );
	}
}
