/*
 * Reads an image's pixel size from the start of the file: it matches leading signature bytes
 * against a table and hands the reader to that format's decoder. If this fails or gives a side not
 * larger than 1, it tries EXIF width and height tags. When both fail it returns INVALID_SIZE.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using log4net;
using System.Reflection;
using ExifLib;
using picture_cache;
using System.Windows;


namespace picture_cache.util
{
	static class picture_header_util
	{
		private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Keys are byte arrays, which compare by reference, so lookup scans the pairs with
		/// StartsWith instead of indexing.
		/// </summary>
		private static Dictionary<byte[], Func<BinaryReader, Size>> imageFormatDecoders = new Dictionary<byte[], Func<BinaryReader, Size>>()
			{
				{ new byte[]{ 0x42, 0x4D }, DecodeBitmap},
				{ new byte[]{ 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }, DecodeGif },
				{ new byte[]{ 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }, DecodeGif },
				{ new byte[]{ 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, DecodePng },
				{ new byte[]{ 0xff, 0xd8 }, DecodeJfif },
			};

		public static Size get_size(string path)
		{
			try
			{
				using (BinaryReader binaryReader = new BinaryReader(File.OpenRead(path)))
				{
					try
					{
						var d = GetDimensions(binaryReader, path);
						// A header result is used only when both sides are larger than 1;
						// otherwise EXIF is tried.
						if (d.Width > 1 && d.Height > 1)
						{
							return d;
						}
					}
					catch (Exception e)
					{
						logger.Error ("can't get picture size by reading binary header " + path + " : " + e);
					}
				}
			}
			catch
			{
			}


			try // maybe metadata can help
			{
				ExifReader exif = new ExifReader(path);
				if (exif.OK)
				{

					// note: exif width and height may not be reliable
					object val_width, val_height;
					// The two tag pairs are tried in turn, and their values are returned without
					// the size check used for headers.
					if (exif.GetTagValue<object> (ExifTags.ImageWidth, out val_width) 
						&& exif.GetTagValue<object> (ExifTags.ImageLength, out val_height))
					{
						uint w = object_to_uint (val_width);
						uint h = object_to_uint (val_height);
						return new Size (w, h);
					}
					if (exif.GetTagValue<object> (ExifTags.PixelXDimension, out val_width) 
						&& exif.GetTagValue<object> (ExifTags.PixelYDimension, out val_height))
					{
						uint w = object_to_uint (val_width);
						uint h = object_to_uint (val_height);
						return new Size (w, h);
					}
				}
			}
			catch
			{
			}
			return picture_cache_collection.INVALID_SIZE;
		}

		private static uint object_to_uint(object o)
		{
			// Throws on values that are negative or can't be converted; the caller's catch then
			// gives INVALID_SIZE.
			return Convert.ToUInt32 (o);
		}

		private static Size GetDimensions(BinaryReader binaryReader, string path)
		{
			// The longest signature sets how many bytes are read at most.
			int maxMagicBytesLength = imageFormatDecoders.Keys.OrderByDescending(x => x.Length).First().Length;

			byte[] magicBytes = new byte[maxMagicBytesLength];

			// Each byte read is checked against every signature, so a match leaves the reader just
			// past its signature; the decoders count their offsets from there.
			for (int i = 0; i < maxMagicBytesLength; i += 1)
			{
				magicBytes[i] = binaryReader.ReadByte ();

				foreach (var kvPair in imageFormatDecoders)
				{
					if (magicBytes.StartsWith(kvPair.Key))
					{
						return kvPair.Value(binaryReader);
					}
				}
			}
			logger.Fatal ("invalid size " + path);

			return picture_cache_collection.INVALID_SIZE;
		}

		private static bool StartsWith(this byte[] thisBytes, byte[] thatBytes)
		{
			for (int i = 0; i < thatBytes.Length; i += 1)
			{
				if (thisBytes[i] != thatBytes[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The bytes are stored in reverse order, so on a little-endian machine this decodes
		/// big-endian values, as PNG and JPEG need.
		/// </summary>
		private static short ReadBigEndianInt16(this BinaryReader binaryReader)
		{
			byte[] bytes = new byte[sizeof(short)];
			for (int i = 0; i < sizeof(short); i += 1)
			{
				bytes[sizeof(short) - 1 - i] = binaryReader.ReadByte();
			}
			return BitConverter.ToInt16(bytes, 0);
		}

		private static int ReadBigEndianInt32(this BinaryReader binaryReader)
		{
			byte[] bytes = new byte[sizeof(int)];
			for (int i = 0; i < sizeof(int); i += 1)
			{
				bytes[sizeof(int) - 1 - i] = binaryReader.ReadByte();
			}
			return BitConverter.ToInt32(bytes, 0);
		}

		private static Size DecodeBitmap(BinaryReader binaryReader)
		{
			// After the 2-byte signature, 16 more bytes reach width and height at offset 18, read
			// as little-endian ints.
			binaryReader.ReadBytes(16);
			int width = binaryReader.ReadInt32();
			int height = binaryReader.ReadInt32();
			return new Size(width, height);
		}

		private static Size DecodeGif(BinaryReader binaryReader)
		{
			// The width and height directly follow the 6-byte signature as little-endian 16-bit
			// values.
			int width = binaryReader.ReadInt16();
			int height = binaryReader.ReadInt16();
			return new Size(width, height);
		}

		private static Size DecodePng(BinaryReader binaryReader)
		{
			// The next 8 bytes are the first chunk's length and type, so width and height are read
			// at offset 16 as big-endian values.
			binaryReader.ReadBytes(8);
			int width = binaryReader.ReadBigEndianInt32();
			int height = binaryReader.ReadBigEndianInt32();
			return new Size(width, height);
		}

		private static Size DecodeJfif(BinaryReader binaryReader)
		{
			// Reads one segment per loop while each begins with 0xff; anything else ends with
			// INVALID_SIZE.
			while (binaryReader.ReadByte() == 0xff)
			{
				byte marker = binaryReader.ReadByte();
				short chunkLength = binaryReader.ReadBigEndianInt16();

				// SOF markers C0 to CF, excluding C4 (DHT), C8 (JPG) and CC (DAC), carry the frame
				// size: one precision byte, then height, then width.
				if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
				{
					// Skips the precision byte.
					binaryReader.ReadByte();

					int height = binaryReader.ReadBigEndianInt16();
					int width = binaryReader.ReadBigEndianInt16();
					height = Math.Abs(height);
					return new Size(Math.Abs(width), height);
				}

				// The length includes its own two bytes, so 2 is subtracted; a smaller value skips
				// nothing.
				if (chunkLength >= 2)
				{
					binaryReader.ReadBytes(chunkLength - 2);
				}
			}
			return picture_cache_collection.INVALID_SIZE;
		}
	}
}
