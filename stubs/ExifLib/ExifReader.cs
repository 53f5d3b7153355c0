// Stand-in for the ExifLib library (not served by any registry here): reads the EXIF tags that
// the picture cache asks for, handing on to MetadataExtractor and converting each value to the
// type the callers expect.
using System.Collections.Generic;
using System.Linq;
using meta_dir = MetadataExtractor.Directory;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
	public enum ExifTags
	{
		Orientation,
		ImageWidth,
		ImageLength,
		PixelXDimension,
		PixelYDimension,
		GPSLatitudeRef,
		GPSLatitude,
		GPSLongitudeRef,
		GPSLongitude,
	}

	public class ExifReader
	{
		public ExifReader( string path )
		{
			var dirs = ImageMetadataReader.ReadMetadata( path );
			ifd0_ = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
			sub_ifd_ = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
			gps_ = dirs.OfType<GpsDirectory>().FirstOrDefault();
		}

		// true when the file held an EXIF block
		public bool OK
		{
			get { return ifd0_ != null || gps_ != null; }
		}

		// false when the tag is absent; else the value, boxed as the callers cast it
		public bool GetTagValue<T>( ExifTags tag, out T value )
		{
			object result = read( tag );
			if( result is T )
			{
				value = (T)result;
				return true;
			}
			value = default( T );
			return false;
		}

		object read( ExifTags tag )
		{
			switch( tag )
			{
			case ExifTags.Orientation:
				return read_ushort( ifd0_, ExifDirectoryBase.TagOrientation );
			case ExifTags.ImageWidth:
				return read_uint( ifd0_, ExifDirectoryBase.TagImageWidth );
			case ExifTags.ImageLength:
				return read_uint( ifd0_, ExifDirectoryBase.TagImageHeight );
			case ExifTags.PixelXDimension:
				return read_uint( sub_ifd_, ExifDirectoryBase.TagExifImageWidth );
			case ExifTags.PixelYDimension:
				return read_uint( sub_ifd_, ExifDirectoryBase.TagExifImageHeight );
			case ExifTags.GPSLatitudeRef:
				return read_string( gps_, GpsDirectory.TagLatitudeRef );
			case ExifTags.GPSLongitudeRef:
				return read_string( gps_, GpsDirectory.TagLongitudeRef );
			case ExifTags.GPSLatitude:
				return read_degrees( gps_, GpsDirectory.TagLatitude );
			case ExifTags.GPSLongitude:
				return read_degrees( gps_, GpsDirectory.TagLongitude );
			}
			return null;
		}

		static object read_ushort( meta_dir dir, int tag )
		{
			ushort value;
			return dir != null && dir.TryGetUInt16( tag, out value ) ? (object)value : null;
		}

		static object read_uint( meta_dir dir, int tag )
		{
			uint value;
			return dir != null && dir.TryGetUInt32( tag, out value ) ? (object)value : null;
		}

		static object read_string( meta_dir dir, int tag )
		{
			return dir == null || !dir.ContainsTag( tag ) ? null : dir.GetString( tag )?.TrimEnd( '\0' );
		}

		static object read_degrees( meta_dir dir, int tag )
		{
			var values = dir == null || !dir.ContainsTag( tag ) ? null : dir.GetRationalArray( tag );
			return values?.Select( r => r.ToDouble() ).ToArray();
		}

		meta_dir ifd0_, sub_ifd_, gps_;
	}
}
