/*
 * A singleton cache of per-file picture metadata built on cache_collection_base; its overrides say
 * how an entry is created, refreshed, checked and defaulted. Creating an entry only stats the file
 * and fills in placeholder values. Refreshing it reads the image header and, for JPEG files, EXIF,
 * unless the entry is already full and the file's length and write time are unchanged. Public
 * lookups normalize the path to lower case with backslashes before calling get or set. The query
 * methods filter entries through all_matching_pics.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

using log4net;
using ExifLib;

using common.geotags;
using picture_cache.util;

namespace picture_cache
{
	public class picture_cache_collection : cache_collection_base<picture_cacheable_info>
	{
		#region static part

		private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod ().DeclaringType);
		/// <summary>
		/// A 1x1 sentinel returned by picture_header_util when no size can be read;
		/// create_full_info_picture rejects it through its width and height check.
		/// </summary>
		public static readonly Size INVALID_SIZE = new Size (1, 1);

		/// <summary>
		/// The only instance, because the constructor is private.
		/// </summary>
		public static picture_cache_collection inst { get; } = new picture_cache_collection ();

		#endregion

		#region dynamic part

		public bool use_hash_cache_names = true;
		private volatile int update_picture_count_ = 0;
		public int update_picture_count { get { return update_picture_count_; } }

		private picture_cache_collection()
		{
			max_entries_per_single_cache = 2048;
			max_single_cache_count = 20;

			// 300 * 1000 ms is five minutes.
			save_period_ms = 300 * 1000;

			prefix_ = "pictures_";
		}

		private string raw_guid(FileInfo f)
		{
			// For example, "IMG.JPG" of 1000 bytes gives "img.jpg-1000-" followed by the UTC write
			// ticks, so a change in size or write time gives a different key.
			return f.Name.ToLower () + "-" + f.Length + "-" + f.LastWriteTimeUtc.Ticks;
		}

		private string guid(FileInfo f)
		{
			// The hashed form is 32 hex digits plus "-v1". The plain form is only the file name,
			// so same-named files in different folders share it.
			if(use_hash_cache_names)
				return md5_hash(raw_guid(f)) + "-v1";
			else
				return f.Name;
		}

		private static string md5_hash(string msg)
		{
			byte[] hash;
			using (MD5 md5 = new MD5CryptoServiceProvider ())
				hash = md5.ComputeHash (Encoding.ASCII.GetBytes (msg));
			StringBuilder sb = new StringBuilder ();
			foreach(var b in hash)
			{
				// Two lowercase hex digits per byte; the 16 MD5 bytes give 32 characters.
				sb.AppendFormat ("{0:x2}", b);
			}
			return sb.ToString ();
		}

		protected override picture_cacheable_info create_picture(String full_name)
		{
			try
			{
				if (!File.Exists(full_name))
					return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
				FileInfo fi = new FileInfo (full_name);
				long fs = fi.Length;
				// Placeholder values (1600x900, angle -1) with full_info_computed false, so
				// file_info_fully_computed and update_picture later replace them with a full read.
				picture_cacheable_info p = new picture_cacheable_info
				{
					file_size = fs,
					width = 1600,
					height = 900,
					write_time = fi.LastWriteTime.Ticks,
					default_angle = -1,
					guid = guid(fi), // this could be expensive for many files
					gps_location = null,
					full_info_computed = false
				};
				return p;
			}
			catch 
			{
			}
			// Any exception while reading file info gives a not_valid entry instead of
			// propagating.
			return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
		}

		protected picture_cacheable_info create_full_info_picture(String full_name)
		{
			try
			{
				if (!File.Exists(full_name))
					return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
				FileInfo fi = new FileInfo (full_name);
				long fs = fi.Length;
				// May return INVALID_SIZE, which the width and height check below rejects.
				Size s = picture_header_util.get_size (full_name);
				short default_angle = 0;
				gps_coordinate coordinate = null;
				// EXIF is read only for .jpg and .jpeg, in any case; other formats keep angle 0
				// and no location.
				if (full_name.EndsWith (".jpg", StringComparison.CurrentCultureIgnoreCase) ||
					full_name.EndsWith (".jpeg", StringComparison.CurrentCultureIgnoreCase))
				{
					// An EXIF failure is swallowed so the size read from the header still gives a
					// usable entry.
					try
					{

						ExifReader exif = new ExifReader(full_name);
						if (exif.OK)
						{
							default_angle = (short)angle_util.default_image_angle(exif);
							coordinate = gps_coordinate.find_gps_location (exif);
						}
					}
					catch
					{
					}
				}

				picture_cacheable_info p = new picture_cacheable_info
				{
					file_size = fs,
					width = (int)s.Width,
					height = (int)s.Height,
					write_time = fi.LastWriteTime.Ticks,
					default_angle = default_angle,
					guid = guid(fi), // this could be expensive for many files
					gps_location = coordinate,
					full_info_computed = true
				};
				// Both sides must be larger than 1, so INVALID_SIZE or a zero size falls through
				// to not_valid.
				if (p.width > 1 && p.height > 1)
				{
					return p;
				}
			}
			catch 
			{
			}
			return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
		}

		public override void update_sync()
		{
			// The counter restarts at each full update, so it counts only calls made during this
			// one.
			update_picture_count_ = 0;
			base.update_sync ();
		}

		public override void clear()
		{
			update_picture_count_ = 0;
			base.clear ();
		}

		protected override picture_cacheable_info update_picture(string name, picture_cacheable_info p)
		{
			try
			{
				// Counted on every call, including entries returned unchanged.
				update_picture_count_++;
				// Entries marked unautorized_forever are never touched again.
				if(p.valid == picture_cacheable_info.valid_type.unautorized_forever)
				{
					return p;
				}
				// A file that no longer exists gives null, which drops its entry from the cache.
				if(File.Exists(name))
				{
					// Only a fully computed entry can skip the reread; a placeholder always gets a
					// full read.
					if(p.full_info_computed)
					{
						FileInfo fi = new FileInfo (name);
						long fs = fi.Length;
						long fd = fi.LastWriteTime.Ticks;
						if (fs == p.file_size && fd == p.write_time)
						{
							return p; // assume file wasn't modified
						}
					}
					return create_full_info_picture (name);
				}
				return null;
			}
			catch(System.Security.SecurityException)
			{
				// The first access denial gives unauthorized, and a second in a row gives
				// unautorized_forever, which the check above then skips for good.
				return new picture_cacheable_info () {
					valid = p.valid == picture_cacheable_info.valid_type.unauthorized ? 
						picture_cacheable_info.valid_type.unautorized_forever : picture_cacheable_info.valid_type.unauthorized
				};
			}
			catch(UnauthorizedAccessException)
			{
				return new picture_cacheable_info () {
					valid = p.valid == picture_cacheable_info.valid_type.unauthorized ? 
						picture_cacheable_info.valid_type.unautorized_forever : picture_cacheable_info.valid_type.unauthorized
				};
			}
			catch(Exception ex)
			{
				// Other errors are logged and the entry becomes not_valid.
				logger.Error ("update picture task " + name + ": " + ex.Message);
			}
			return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
		}

		protected override bool is_picture_valid(picture_cacheable_info p)
		{
			return p.valid == picture_cacheable_info.valid_type.is_valid;
		}

		protected override picture_cacheable_info null_picture()
		{
			return new picture_cacheable_info () { valid = picture_cacheable_info.valid_type.not_valid };
		}

		// utility functions:

		private static string normalize_file_name(string full_name)
		{
			// For example, "C:/Pics//A.JPG" becomes "c:\pics\\a.jpg" after the slash swap and then
			// "c:\pics\a.jpg".
			full_name = full_name.ToLower ().Replace ("/", "\\").Replace ("\\\\", "\\");
			return full_name;
		}

		private static string normalize_folder_name(string full_name)
		{
			full_name = full_name.ToLower ().Replace ("/", "\\").Replace ("\\\\", "\\");
			// Also drops one trailing backslash, so "c:\pics\" and "c:\pics" give the same key.
			if (full_name.EndsWith ("\\"))
				full_name = full_name.Substring (0, full_name.Length - 1);
			return full_name;
		}

		public picture_cacheable_info file_info_fully_computed(string full_name)
		{
			full_name = normalize_file_name (full_name);
			picture_cacheable_info inf = this.file_info (full_name);
			// Only placeholder entries are refreshed here, and the result is stored with saving
			// deferred.
			if (!inf.full_info_computed)
			{
				picture_cacheable_info inf2 = update_picture (full_name, inf);
				set (full_name, inf2, false /* no need to save right now; postpone it */);
				inf = inf2;
			}
			return inf;
		}

		public picture_cacheable_info file_info(string full_name)
		{
			full_name = normalize_file_name (full_name);
			return get (full_name);
		}

		public void force_save(string full_name, picture_cacheable_info pic)
		{
			// Unlike file_info_fully_computed, this passes true to ask set to save right away.
			bool do_save = true;
			// Stored under the normalized name, the key file_info reads.
			set (normalize_file_name (full_name), pic, do_save);
		}

		public IReadOnlyDictionary<string, IReadOnlyList<Tuple<string, picture_cacheable_info>>> all_valid_files_by_locase_folder()
		{
			var all = all_valid_files ();
			var res = new Dictionary<string, IReadOnlyList<Tuple<string, picture_cacheable_info>>>();
			foreach (var one in all)
			{
				try
				{
                    // A key with no directory part makes this throw; the catch logs and skips that
                    // entry.
                    string folder = Path.GetDirectoryName(one.Key).ToLower();
                    if (!res.ContainsKey(folder))
						res.Add (folder, new List<Tuple<string, picture_cacheable_info>> ());
					(res [folder] as List<Tuple<string, picture_cacheable_info>>).Add (new Tuple<string, picture_cacheable_info> (one.Key, one.Value));
				}
				catch (Exception ex)
				{
					logger.Error ("invalid file " + one + " : " + ex.Message);
				}
			}
			return res;
		}

		public IReadOnlyDictionary<string, picture_cacheable_info> cached_files_in_folder(string folder_name)
		{
			folder_name = normalize_folder_name (folder_name);
			return all_matching_pics((s, p) =>
				{
					// The folder's name is followed by a backslash, so for folder "c:\\a" neither
					// "c:\\ab\\x.jpg" nor the sibling "c:\\ab.jpg" matches.
					if (s.StartsWith (folder_name + "\\"))
					{
						// rel is the part after the folder and its separator; for folder "c:\a",
						// "c:\a\sub\x.jpg" gives "sub\x.jpg", which the no-backslash test rejects,
						// so only direct children match.
						string rel = s.Substring (folder_name.Length + 1);
						if(rel.All(ch => ch != '\\'))
						{
							return p.is_ratio_valid();
						}
					}
					return false;
				});
		}

		public IReadOnlyDictionary<string, picture_cacheable_info> cached_files_with_location()
		{
			// Needs both a GPS location and a valid ratio.
			return all_matching_pics((s, p) => p.gps_location != null && p.is_ratio_valid());
		}

		public IReadOnlyDictionary<string, picture_cacheable_info> all_valid_files()
		{
			return all_matching_pics((s, p) => p.is_ratio_valid());
		}

		public void validate_cache()
		{
			// Matches every entry. It only logs Fatal for entries that are not fully computed, or
			// else have the sentinel size, and changes nothing.
			var data = all_matching_pics((s, p) => true);
			foreach (var one in data)
			{
				if (!one.Value.full_info_computed)
					logger.Fatal (one.Key + " - not fully computed");
				else if (one.Value.size == INVALID_SIZE)
					logger.Fatal (one.Key + " - invalid size");
			}
		}
		#endregion
	}
}
