using System;
using System.Collections.Generic;
using System.Globalization;
using reverse_geocoding;

namespace common.geotags
{
	// Reverse geocoding: asks the reverse-geocoding service for the nearest place within MAX_METERS;
	// results are cached by position (about 100 m apart count as one).
	public class geo_finder
	{
		public const long MAX_METERS = 300000;

		public static geo_finder inst { get; } = new geo_finder();

		private readonly Dictionary<string, friendly_gps_location> cache_ = new Dictionary<string, friendly_gps_location>();

		static string key( double latitude, double longitude )
		{
			return Math.Round( latitude, 3 ).ToString( CultureInfo.InvariantCulture ) + "," + Math.Round( longitude, 3 ).ToString( CultureInfo.InvariantCulture );
		}

		// null until find_location has looked this position up
		public friendly_gps_location find_location_in_cache( double latitude, double longitude )
		{
			lock( this )
			{
				friendly_gps_location found;
				return cache_.TryGetValue( key( latitude, longitude ), out found ) ? found : null;
			}
		}

		public friendly_gps_location find_location( double latitude, double longitude )
		{
			var gps = new gps_coordinate { latitude = latitude, longitude = longitude };
			var nearest = reverse_geocoding_server.nearest_place( latitude, longitude, MAX_METERS );
			var found = nearest != null
				? new friendly_gps_location( gps, nearest.Item1, nearest.Item2, nearest.Item3 )
				: new friendly_gps_location( gps, null, null, 0 );
			lock( this )
				cache_[key( latitude, longitude )] = found;
			return found;
		}
	}
}
