/*
 * Splits a registry path on slashes or backslashes once into hive, key and value name. Each later
 * call then opens the key to read or write that value, and errors are logged instead of thrown.
 * registry_int and registry_string convert the raw value. For example, "HKCU/Software/app/size"
 * gives hive HKCU, key Software\app and value size.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace common.util
{
	// A value in the registry, named by a path such as "HKCU/Software/<app>/<value>".
	public abstract class registry_value
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		protected registry_value( string key_path )
		{
			var parts = key_path.Split( new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries );
			// Empty segments are dropped, so "HKCU//a/b" still yields three parts.
			if( parts.Length < 3 )
				throw new ArgumentException( "registry path needs a hive, a key and a value: " + key_path );
			hive_ = parts[ 0 ].ToUpperInvariant();
			// Every part between the hive and the last part forms the key: "HKLM/A/B/C/v" gives
			// A\B\C.
			key_ = string.Join( @"\", parts.Skip( 1 ).Take( parts.Length - 2 ) );
			name_ = parts[ parts.Length - 1 ];
		}

		protected object read()
		{
			try
			{
				using( var key = root().OpenSubKey( key_ ) )
					return key?.GetValue( name_ );
			}
			catch( Exception e )
			{
				logger.Error( "could not read registry " + key_ + @"\" + name_ + ": " + e.Message );
				return null;
			}
		}

		protected void write( object value, RegistryValueKind kind )
		{
			try
			{
				// CreateSubKey makes any missing keys on the way; a failure, such as no write
				// access, is only logged.
				using( var key = root().CreateSubKey( key_ ) )
					key.SetValue( name_, value, kind );
			}
			catch( Exception e )
			{
				logger.Error( "could not write registry " + key_ + @"\" + name_ + ": " + e.Message );
			}
		}

		RegistryKey root()
		{
			switch( hive_ )
			{
				case "HKLM":
				case "HKEY_LOCAL_MACHINE":
					return Registry.LocalMachine;
				case "HKCR":
				case "HKEY_CLASSES_ROOT":
					return Registry.ClassesRoot;
				// Any other hive name, including HKCU, resolves to the current user.
				default:
					return Registry.CurrentUser;
			}
		}

		readonly string hive_;
		readonly string key_;
		readonly string name_;
	}

	// An int in the registry; 0 when absent.
	public class registry_int : registry_value
	{
		public registry_int( string key_path ) : base( key_path )
		{
		}

		public int get()
		{
			var v = read();
			// A DWORD value comes back as an int; other values, such as a string, are parsed, and
			// anything unparsable gives 0.
			if( v is int i )
				return i;
			int parsed;
			return v != null && int.TryParse( v.ToString(), out parsed ) ? parsed : 0;
		}

		public void set( int v )
		{
			write( v, RegistryValueKind.DWord );
		}
	}

	// A string in the registry; "" when absent.
	public class registry_string : registry_value
	{
		public registry_string( string key_path ) : base( key_path )
		{
		}

		public string get()
		{
			return read()?.ToString() ?? "";
		}

		public void set( string v )
		{
			write( v ?? "", RegistryValueKind.String );
		}
	}
}
