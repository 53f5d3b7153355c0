/*
 * Holds the facts cached for one picture file: validity, size in bytes, pixel width and height,
 * write time in ticks, default angle, an id string, GPS location, and flags for full info and
 * backup. Json.NET writes the [JsonProperty] members and skips the derived [JsonIgnore] ones,
 * while the internal setters limit changes to this assembly. Equality and hashing cover the stored
 * fields except full_info_computed and is_backup.
 */
using System;
using System.Reflection;
using System.Windows;
using common.geotags;
using Newtonsoft.Json;
using picture_cache.util;

namespace picture_cache
{

    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class picture_cacheable_info
    {
        /// <summary>
        /// The public parameterless constructor lets Json.NET, and generics with a new()
        /// constraint, build an instance; width and height start at 1 and the id starts empty.
        /// </summary>
        public picture_cacheable_info() { }
        internal enum valid_type { is_valid, not_valid, unauthorized, unautorized_forever }
        /// <summary>
        /// Compared in Equals and hashing, but Json.NET doesn't write it, since it is an internal
        /// field without [JsonProperty].
        /// </summary>
        internal valid_type valid;


        /// <summary>
        /// When either info has no GPS location, the other fields are compared, so set() replaces the
        /// 1600x900 placeholder with the computed info.
        /// </summary>
        protected bool Equals(picture_cacheable_info other)
        {
            // If exactly one side has a GPS location the infos differ; when both lack one, the
            // other fields decide.
            if (gps_location_ == null || other.gps_location == null)
            {
                if (gps_location_ != null || other.gps_location_ != null) return false;
            }
            return valid == other.valid && file_size_ == other.file_size_ && width_ == other.width_ &&
                   height_ == other.height_ && write_time_ == other.write_time_ &&
                   default_angle_ == other.default_angle_ && string.Equals(guid_, other.guid_) &&
                   (gps_location_ == null || gps_location_.Equals(other.gps_location_));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((picture_cacheable_info) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same fields Equals compares, and gps_location_ contributes 0 when
                // absent.
                int hashCode = (int) valid;
                hashCode = (hashCode * 397) ^ file_size_.GetHashCode();
                hashCode = (hashCode * 397) ^ width_;
                hashCode = (hashCode * 397) ^ height_;
                hashCode = (hashCode * 397) ^ write_time_.GetHashCode();
                hashCode = (hashCode * 397) ^ default_angle_.GetHashCode();
                hashCode = (hashCode * 397) ^ guid_.GetHashCode();
                hashCode = (hashCode * 397) ^ (gps_location_ != null ? gps_location_.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(picture_cacheable_info left, picture_cacheable_info right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(picture_cacheable_info left, picture_cacheable_info right)
        {
            return !Equals(left, right);
        }

        [JsonIgnore]
        public Size size => new Size(width_, height_);
        /// <summary>
        /// Before full info is computed the ratio is not checked, and the picture counts as valid.
        /// </summary>
        public bool is_ratio_valid()
        {
            return !full_info_computed || bmp_util.is_ratio_valid(size);
        }

        [JsonProperty]
        public bool full_info_computed
        {
            get { return full_info_computed_; }
            set { full_info_computed_ = value; }
        }

        [JsonProperty]
        public long file_size
        {
            get { return file_size_;}
            internal set { file_size_ = value;}
        }

        [JsonProperty]
        public int width
        {
            get { return width_; }
            internal set { width_ = value; }
        }

        [JsonProperty]
        public int height
        {
            get { return height_; }
            internal set { height_ = value; }
        }


        [JsonProperty]
        public long write_time
        {
            get { return write_time_; }
            internal set
            {
                // Keeps write_time_dt in step, including on deserialization, which goes through
                // this setter; until then it stays MinValue.
                write_time_ = value;
                write_time_dt_ = new DateTime(write_time_);
            }
        }

        [JsonProperty]
        public short default_angle
        {
            get { return default_angle_; }
            internal set { default_angle_ = value; }
        }

        [JsonProperty]
        public string guid
        {
            get { return guid_; }
            internal set { guid_ = value; }
        }

        [JsonProperty]
        public gps_coordinate gps_location
        {
            get { return gps_location_; }
            internal set { gps_location_ = value; }
        }

        [JsonProperty]
        public bool is_backup
        {
            get { return is_backup_; }
            set { is_backup_ = value; }
        }

        [JsonIgnore]
        public DateTime write_time_dt { get { return write_time_dt_; } }

        [JsonIgnore]
        public double picture_max_wh
        {
            get
            {
                // Until full info is computed the stored size is not used, and 1 is returned.
                if (!full_info_computed) { return 1; }
                return Math.Max(size.Width, size.Height);
            }
        }

        [JsonIgnore]
        public int file_size_kb
        {
            get
            {
                // Rounds to the nearest kilobyte: 1535 bytes gives 2047/1024 = 1, and 1536 gives
                // 2048/1024 = 2.
                return (int)(((file_size) + 512) / 1024);
            }
        }


        long file_size_;
        long write_time_;

        /// <summary>
        /// Defaults of 1 keep size nonzero before full info is computed.
        /// </summary>
        int width_ = 1;
        int height_ = 1;

        DateTime write_time_dt_ = DateTime.MinValue;

        short default_angle_ = -1;

        string guid_ = "";

        gps_coordinate gps_location_;
        bool full_info_computed_ = false;
        bool is_backup_ = false;

    }
}
