using System;
using System.Globalization;

namespace common.geotags
{
	// A readable place for a GPS position: the nearest known place and how far it is, or the
	// coordinates themselves when no known place is close.
	public class friendly_gps_location
	{
		public const long NEAR_METERS = 30000;

		public gps_coordinate gps { get; }
		// null when no known place lies within geo_finder.MAX_METERS
		public string place { get; }
		public string country { get; }
		public long meters_away { get; }

		public friendly_gps_location( gps_coordinate gps, string place, string country, long meters_away )
		{
			this.gps = gps;
			this.place = place;
			this.country = country;
			this.meters_away = meters_away;
		}

		// e.g. "Paris, France", "near Lyon, France (45 km)", "12.3457 N, 45.6789 W"
		public string friendly_name()
		{
			if( place == null )
				return coordinate( gps.latitude, "N", "S" ) + ", " + coordinate( gps.longitude, "E", "W" );
			var name = place + ", " + country;
			return meters_away <= NEAR_METERS ? name : "near " + name + " (" + meters_away / 1000 + " km)";
		}

		static string coordinate( double degrees, string plus, string minus )
		{
			return Math.Abs( degrees ).ToString( "0.0000", CultureInfo.InvariantCulture ) + " " + ( degrees < 0 ? minus : plus );
		}
	}
}
