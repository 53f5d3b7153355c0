using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using common.geotags;
using common.tags;
using picture_cache;

namespace common.picture
{
	// Per-file information: the picture cache's entry (size, date, GPS, guid) under the names the app
	// uses, plus the user's own data (rating, comments, tags, pin, ...) kept by picture_settings.
	public class extra_info
	{
		private readonly picture_settings owner_;
		// shared with the store and with any reloaded extra_info of the same file
		internal readonly picture_settings.user_data data_;

		internal extra_info( picture_settings owner, string full_name, picture_settings.user_data data )
		{
			owner_ = owner;
			this.full_name = full_name;
			data_ = data;
		}

		public string full_name { get; }
		public string name => Path.GetFileName( full_name );
		public string folder => Path.GetDirectoryName( full_name );

		// the current cache entry (the cache swaps entries when it recomputes a file)
		public picture_cacheable_info cache => picture_cache_collection.inst.file_info( full_name );

		public int rating
		{
			get => data_.rating;
			set { if( data_.rating != value ) owner_.change( this, () => data_.rating = value ); }
		}

		public string comments
		{
			get => data_.comments ?? "";
			set { if( comments != ( value ?? "" ) ) owner_.change( this, () => data_.comments = value ?? "" ); }
		}

		public bool is_hidden
		{
			get => data_.hidden;
			set { if( data_.hidden != value ) owner_.change( this, () => data_.hidden = value ); }
		}

		public bool is_pinned
		{
			get => data_.pinned;
			set { if( data_.pinned != value ) owner_.change( this, () => data_.pinned = value ); }
		}

		public bool is_favorite
		{
			get => data_.favorite;
			set { if( data_.favorite != value ) owner_.change( this, () => data_.favorite = value ); }
		}

		// the file was deleted from the app and waits in the app's deleted folder for an undo
		public bool is_deleted => data_.deleted_to != null;

		public string parent_guid
		{
			get => data_.parent_guid;
			set { if( data_.parent_guid != value ) owner_.change( this, () => data_.parent_guid = value ); }
		}

		// the user's rotation; -1 = none, the file's own orientation applies
		public int angle
		{
			get => data_.angle;
			set { if( data_.angle != value ) owner_.change( this, () => data_.angle = value ); }
		}

		// rotation to show: the user's, else the file's EXIF orientation (-1 until read counts as 0)
		public int safe_angle => Math.Max( 0, data_.angle >= 0 ? data_.angle : cache.default_angle );

		// own tags, without '#'
		public IReadOnlyList<string> tags => data_.tags ?? new List<string>();

		// own_tags keeps its names clean (no '#', distinct, sorted)
		private void store_tags( IReadOnlyList<string> clean )
		{
			if( !clean.SequenceEqual( tags ) )
				owner_.change( this, () => data_.tags = clean.ToList() );
		}

		// adds/removes one own tag: extra.tag += "beach"
		public own_tags tag
		{
			get => new own_tags( tags );
			set => store_tags( value?.names ?? new List<string>() );
		}

		// replaces the own tags with those in the text ("#a #b")
		public string tags_string
		{
			set => store_tags( own_tags.parse( value ?? "" ).names );
		}

		public string sorted_tags_string => string.Join( " ", tags.Select( t => "#" + t ) );

		// local time (the picture cache keeps the file's local write time as ticks)
		public DateTime write_time => new DateTime( cache.write_time );

		// 1x1 (INVALID_SIZE) until the picture's header has been read
		public Size picture_size
		{
			get
			{
				var c = cache;
				return c.full_info_computed ? c.size : picture_cache_collection.INVALID_SIZE;
			}
		}

		bool is_sideways => safe_angle % 180 == 90;
		public double rotated_width => is_sideways ? picture_size.Height : picture_size.Width;
		public double rotated_height => is_sideways ? picture_size.Width : picture_size.Height;

		public int file_size_kb => cache.file_size_kb;

		public gps_coordinate gps => cache.gps_location;

		// the known place at the GPS position; null without a position or a place near it
		public string gps_place
		{
			get
			{
				var g = gps;
				return g == null ? null : ( geo_finder.inst.find_location_in_cache( g.latitude, g.longitude ) ?? geo_finder.inst.find_location( g.latitude, g.longitude ) ).place;
			}
		}
	}
}
