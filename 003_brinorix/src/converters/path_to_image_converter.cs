using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using log4net;

namespace brinorix.converters
{
	/// <summary>
	/// File path -> ImageSource, decoded at most decode_width pixels wide (0 = full size). An empty or
	/// missing path, or an unreadable file, gives null. An ImageSource is passed through.
	/// </summary>
	public class path_to_image_converter : IValueConverter
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public int decode_width { get; set; }

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			if( value is ImageSource )
				return value;
			var path = value as string;
			if( string.IsNullOrEmpty( path ) || !File.Exists( path ) )
				return null;
			try
			{
				var bmp = new BitmapImage();
				bmp.BeginInit();
				// OnLoad reads the file now, so it is not kept open.
				bmp.CacheOption = BitmapCacheOption.OnLoad;
				if( decode_width > 0 )
					bmp.DecodePixelWidth = decode_width;
				bmp.UriSource = new Uri( path, UriKind.Absolute );
				bmp.EndInit();
				bmp.Freeze();
				return bmp;
			}
			catch( Exception e )
			{
				logger.Error( "can't load image " + path + " : " + e.Message );
				return null;
			}
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotSupportedException();
		}
	}
}
