/*
 * Holds a latitude and longitude in decimal degrees, reads them from a picture's EXIF GPS tags,
 * and answers distance questions. is_dist_within_meters first rejects pairs with a cheap flat
 * estimate of degree spans, and only then calls the GeoCalculator distance that dist_meters also
 * uses. Equality compares the exact doubles, while hashing rounds to millionths of a degree.
 */
using System;
using ExifLib;
using Geolocation;

namespace common.geotags
{
    public class gps_coordinate
    {
        public double longitude, latitude;

        public static bool validate_fast_calculate = false;

        protected bool Equals(gps_coordinate other)
        {
            return longitude.Equals(other.longitude) && latitude.Equals(other.latitude);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((gps_coordinate)obj);
        }

        /// <summary>
        /// Equal coordinates always hash alike, since equal doubles scale and truncate to the same
        /// longs.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var lat = (long)(latitude * 1e6);
                return ((long)(longitude * 1e6)).GetHashCode() * 397 ^ lat.GetHashCode();
            }
        }

        public static bool operator ==(gps_coordinate left, gps_coordinate right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(gps_coordinate left, gps_coordinate right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Converts degrees, minutes and seconds to decimal degrees. For example, 48, 30, 36 with S
        /// gives -(48 + 0.5 + 0.01) = -48.51.
        /// </summary>
        static double degree_angle_to_double(double degrees, double minutes, double seconds, string direction)
        {
            var is_negative = direction == "S" || direction == "W";

            var tot = degrees + minutes / 60.0 + seconds / 3600.0;
            return is_negative ? -tot : tot;
        }

        /// <summary>
        /// Returns null when any of the four tags is missing, has an unexpected type, or reading
        /// throws; each coordinate array is read as degrees, minutes and seconds.
        /// </summary>
        internal static gps_coordinate find_gps_location(ExifReader er)
        {
            try
            {
                object ref_latitude = null;
                if (!er.GetTagValue(ExifTags.GPSLatitudeRef, out ref_latitude)) { return null; }

                object latitude = null;
                if (!er.GetTagValue(ExifTags.GPSLatitude, out latitude)) { return null; }

                object ref_longitude = null;
                if (!er.GetTagValue(ExifTags.GPSLongitudeRef, out ref_longitude)) { return null; }

                object longitude = null;
                if (!er.GetTagValue(ExifTags.GPSLongitude, out longitude)) { return null; }

                if (ref_latitude is string && latitude is double[] && ref_longitude is string && longitude is double[])
                {
                    var lo = (double[])longitude;
                    var la = (double[])latitude;
                    return new gps_coordinate()
                    {
                        longitude = degree_angle_to_double(lo[0], lo[1], lo[2], ref_longitude.ToString())
                        ,
                        latitude = degree_angle_to_double(la[0], la[1], la[2], ref_latitude.ToString())
                    };
                }

                return null;

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The cast truncates the distance to whole meters.
        /// </summary>
        public static long dist_meters(gps_coordinate a, gps_coordinate b)
        {
            return (long)GeoCalculator.GetDistance(a.latitude, a.longitude, b.latitude, b.longitude, 1, DistanceUnit.Meters);
        }

        /// <summary>
        /// Uses a flat scale of 111320 m per degree, since 10e5 is 1,000,000 times 0.11132; for
        /// example, 0.5 degrees gives 55660.
        /// </summary>
        static long to_meters(double d)
        {
            return (long)(d * 10e5 * 0.11132);
        }

        /// <summary>
        /// Below 10 km the early rejection allows four times the limit, so only clearly distant
        /// pairs are turned away early. The final check still compares strictly against the
        /// original meters.
        /// </summary>
        public static bool is_dist_within_meters(gps_coordinate a, gps_coordinate b, long meters)
        {
            var m = meters < 10000 ? meters * 4 : meters;

            var super_fast_fail = false;
            // A degree of latitude has a near-constant length, so a gap beyond the margin rejects
            // at once; 1 degree apart is 111320 m, which exceeds any margin below that.
            if (Math.Abs(to_meters(a.latitude) - to_meters(b.latitude)) > m) { super_fast_fail = true; }

            if (!super_fast_fail)
            {
                var max_lat = Math.Max(Math.Abs(a.latitude), Math.Abs(b.latitude));
                double long_meters_dist = Math.Abs(to_meters(a.longitude) - to_meters(b.longitude));
                // Across the 180th meridian the shorter way round counts.
                long_meters_dist = Math.Min(long_meters_dist, to_meters(360) - long_meters_dist);
                // A degree of longitude shrinks with cos(latitude). Scaling by the cosine of the
                // latitude farther from the equator gives the smaller span, so the check only
                // rejects when even that span is too far.
                if (long_meters_dist > m)
                {
                    long_meters_dist *= Math.Cos(max_lat * Math.PI / 180);
                    if (long_meters_dist > m) { super_fast_fail = true; }
                }
            }

            if (super_fast_fail)
            {
                return false;
            }



            return dist_meters(a, b) < meters;
        }

        /// <summary>
        /// Approximates a shift on a sphere of radius 6371 km: dy moves the latitude by dy/R
        /// radians, and dx moves the longitude by dx/R divided by cos(latitude). For example, dy =
        /// 6371 gives 0.001 rad, about 0.0573 degrees.
        /// </summary>
        public gps_coordinate offset_by_meters(long dx, long dy)
        {
            const double earth_radius_meters = 6371000;
            const double pi = Math.PI;
            var new_latitude = latitude + (dy / earth_radius_meters) * (180 / pi);
            var new_longitude = longitude + (dx / earth_radius_meters) * (180 / pi) / Math.Cos(latitude * pi / 180);
            return new gps_coordinate()
            {
                latitude = new_latitude,
                longitude = new_longitude
            };
        }
    }
}
