// Stand-in for the static-map server (an HTTP service that returns a map picture for a centre, zoom,
// size and marker list; can't be had here): draws a blank map of the requested size, with each
// marker as a 2x2 dot of the marker colour 0xFE0000 at its Web-Mercator place, as a BMP file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace static_map
{
	public static class static_map_server
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// markers: (latitude, longitude); those off the map are left out. address is where the real
		/// server would be asked.
		/// </summary>
		public static byte[] get_map( string address, double latitude, double longitude, int zoom, int width, int height, IEnumerable<Tuple<double, double>> markers )
		{
			logger.Debug( "map from " + address + ": " + latitude + "," + longitude + " z" + zoom + " " + width + "x" + height );
			int stride = ( width * 3 + 3 ) / 4 * 4;
			var pixels = new byte[ stride * height ];
			for( int y = 0; y < height; ++y )
				for( int x = 0; x < width; ++x )
				{
					// sea blue, B G R
					pixels[ y * stride + x * 3 ] = 0xdf;
					pixels[ y * stride + x * 3 + 1 ] = 0xd3;
					pixels[ y * stride + x * 3 + 2 ] = 0xaa;
				}
			double scale = 256 * Math.Pow( 2, zoom );
			double cx = world_x( longitude ) * scale, cy = world_y( latitude ) * scale;
			foreach( var m in markers )
			{
				int x = (int)Math.Round( world_x( m.Item2 ) * scale - cx + width / 2.0 );
				int y = (int)Math.Round( world_y( m.Item1 ) * scale - cy + height / 2.0 );
				for( int dx = 0; dx < 2; ++dx )
					for( int dy = 0; dy < 2; ++dy )
						if( x + dx >= 0 && x + dx < width && y + dy >= 0 && y + dy < height )
						{
							int i = ( y + dy ) * stride + ( x + dx ) * 3;
							pixels[ i ] = 0;
							pixels[ i + 1 ] = 0;
							pixels[ i + 2 ] = 0xfe;
						}
			}
			return to_bmp( pixels, width, height, stride );
		}

		// 0..1 across the world, west to east
		private static double world_x( double longitude )
		{
			return ( longitude + 180 ) / 360;
		}

		// 0..1 across the world, north to south
		private static double world_y( double latitude )
		{
			var s = Math.Sin( Math.Max( -85, Math.Min( 85, latitude ) ) * Math.PI / 180 );
			return 0.5 - Math.Log( ( 1 + s ) / ( 1 - s ) ) / ( 4 * Math.PI );
		}

		// 24-bit top-down BMP
		private static byte[] to_bmp( byte[] pixels, int width, int height, int stride )
		{
			using( var ms = new MemoryStream() )
			using( var w = new BinaryWriter( ms ) )
			{
				w.Write( (byte)'B' );
				w.Write( (byte)'M' );
				w.Write( 54 + pixels.Length );
				w.Write( 0 );
				w.Write( 54 );
				w.Write( 40 );
				w.Write( width );
				w.Write( -height );
				w.Write( (short)1 );
				w.Write( (short)24 );
				w.Write( 0 );
				w.Write( pixels.Length );
				w.Write( 2835 );
				w.Write( 2835 );
				w.Write( 0 );
				w.Write( 0 );
				w.Write( pixels );
				return ms.ToArray();
			}
		}
	}
}
