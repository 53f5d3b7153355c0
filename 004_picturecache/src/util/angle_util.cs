/*
 * Turns the EXIF Orientation tag into a rotation in degrees, giving mirrored values the angle of
 * their unmirrored pair. Value 0, a missing tag, any value outside 0 to 8 or any error gives 0.
 */
using System.Reflection;

using ExifLib;
using log4net;

namespace picture_cache.util
{
	static class angle_util
	{
		static private ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod ().DeclaringType);

		public static int default_image_angle(ExifReader exif)
		{
			try
			{
				object or = null;
				if(exif.GetTagValue (ExifTags.Orientation, out or))
				{
					// Unboxing throws if the tag is boxed as some type other than ushort; the
					// catch then returns 0.
					switch( (ushort)(or))
					{
					case 1:
						return 0;
					case 2:
						return 0;
					case 3:
						return 180;
					case 4:
						return 180;
					case 5:
						return 90;
					case 6:
						return 90;
					case 7:
						return 270;
					case 8:
						return 270;
					case 0:
						return 0;
					}
				}
			}
			catch
			{
			}
			return 0;
		}
	}
}
