/*
 * Decides whether a picture size is usable for display.
 */
using System.Windows;

using ExifLib;
using log4net;


namespace picture_cache.util
{
	public static class bmp_util
	{
		private const int MAX_RATIO = 20;
		private const int MIN_WIDTH_HEIGHT = 175;

		public static bool is_ratio_valid(Size existing_size)
		{
			// Size uses doubles, so 4000x190 gives about 21.05 and fails the test, and a zero side
			// divides to infinity and fails too.
			if (existing_size.Width / existing_size.Height >= MAX_RATIO || existing_size.Height / existing_size.Width >= MAX_RATIO)
				return false;
			if (existing_size == picture_cache_collection.INVALID_SIZE)
				return false;
			// Each side must be at least 175; 174x800 fails.
			if (existing_size.Width < MIN_WIDTH_HEIGHT || existing_size.Height < MIN_WIDTH_HEIGHT)
				return false;
			return true;
		}
	}
}
