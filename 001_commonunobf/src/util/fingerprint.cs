using System;
using System.Security.Cryptography;
using System.Text;

namespace common.util
{
	// A stable id of this machine and user: a hash of the Windows machine id (where there is one),
	// the machine name and the user name.
	public static class fingerprint
	{
		public static string value()
		{
			if( value_ != null )
				return value_;
			var machine_guid = new registry_string( "HKLM/SOFTWARE/Microsoft/Cryptography/MachineGuid" ).get();
			var text = machine_guid + "|" + Environment.MachineName + "|" + Environment.UserName;
			using( var sha = SHA256.Create() )
			{
				var hash = sha.ComputeHash( Encoding.UTF8.GetBytes( text ) );
				value_ = BitConverter.ToString( hash, 0, 16 ).Replace( "-", "" );
			}
			return value_;
		}

		static string value_;
	}
}
