// Stand-in for the image-recognition service (outside code that looks at a picture and answers with
// keywords and a rating; can't be had here): decodes the picture with System.Drawing and computes both
// from its own pixels, sampled on a grid: the colours that cover much of it, dark or bright, black and
// white, its shape; the rating (1..10) from its exposure, contrast and detail.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace image_recognition
{
	public class recognition_result
	{
		public IReadOnlyList<string> keywords;
		public int rating;
	}

	public static class recognition_client
	{
		const int GRID = 48;

		// hue limits (degrees) of the colour names
		static readonly Tuple<float, string>[] HUES =
		{
			Tuple.Create( 15f, "red" ), Tuple.Create( 45f, "orange" ), Tuple.Create( 70f, "yellow" ), Tuple.Create( 170f, "green" ),
			Tuple.Create( 260f, "blue" ), Tuple.Create( 340f, "purple" ), Tuple.Create( 360f, "red" ),
		};

		// throws when the file is no picture System.Drawing can read
		public static recognition_result analyze( string file )
		{
			using( var bmp = new Bitmap( file ) )
			{
				int nx = Math.Min( GRID, bmp.Width ), ny = Math.Min( GRID, bmp.Height );
				var light = new double[ nx, ny ];
				var colours = new List<string>();
				for( int y = 0; y < ny; ++y )
					for( int x = 0; x < nx; ++x )
					{
						var c = bmp.GetPixel( x * bmp.Width / nx, y * bmp.Height / ny );
						light[ x, y ] = ( 0.299 * c.R + 0.587 * c.G + 0.114 * c.B ) / 255;
						bool grey = c.GetSaturation() < 0.2 || c.GetBrightness() < 0.1 || c.GetBrightness() > 0.95;
						colours.Add( grey ? "" : HUES.First( h => c.GetHue() < h.Item1 ).Item2 );
					}

				var all = light.Cast<double>().ToList();
				double mean = all.Average();
				double spread = Math.Sqrt( all.Average( l => ( l - mean ) * ( l - mean ) ) );
				double detail = 0;
				for( int y = 0; y < ny; ++y )
					for( int x = 1; x < nx; ++x )
						detail += Math.Abs( light[ x, y ] - light[ x - 1, y ] );
				detail /= Math.Max( 1, ( nx - 1 ) * ny );

				var keywords = colours.Where( c => c != "" ).GroupBy( c => c ).Where( g => g.Count() * 5 >= colours.Count )
					.OrderByDescending( g => g.Count() ).Select( g => g.Key ).ToList();
				if( colours.Count( c => c == "" ) * 10 >= colours.Count * 9 )
					keywords.Add( "black and white" );
				if( mean < 0.25 )
					keywords.Add( "dark" );
				else if( mean > 0.75 )
					keywords.Add( "bright" );
				keywords.Add( bmp.Width >= 2 * bmp.Height ? "panorama" : bmp.Width > bmp.Height ? "landscape" : bmp.Width < bmp.Height ? "portrait" : "square" );

				// each part 0..1: mid-grey exposure, a spread of light, detail between neighbouring samples
				double exposure = 1 - Math.Abs( mean - 0.5 ) * 2;
				double score = ( exposure + Math.Min( 1, spread / 0.25 ) + Math.Min( 1, detail / 0.08 ) ) / 3;
				return new recognition_result { keywords = keywords, rating = 1 + (int)Math.Round( score * 9 ) };
			}
		}
	}
}
