// Stand-in for a reverse-geocoding service (an outside service that names the place at a GPS
// position; can't be had here): answers from a built-in table of large cities, the nearest one within
// the distance asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Geolocation;

namespace reverse_geocoding
{
	public static class reverse_geocoding_server
	{
		// "place|country|latitude|longitude"
		static readonly string[] PLACES =
		{
			"London|United Kingdom|51.507|-0.128", "Manchester|United Kingdom|53.481|-2.243", "Edinburgh|United Kingdom|55.953|-3.189",
			"Dublin|Ireland|53.350|-6.260", "Paris|France|48.857|2.352", "Lyon|France|45.764|4.836", "Marseille|France|43.296|5.370",
			"Bordeaux|France|44.838|-0.579", "Brussels|Belgium|50.850|4.352", "Amsterdam|Netherlands|52.370|4.895",
			"Berlin|Germany|52.520|13.405", "Hamburg|Germany|53.551|9.994", "Munich|Germany|48.135|11.582", "Frankfurt|Germany|50.110|8.682",
			"Cologne|Germany|50.938|6.960", "Zurich|Switzerland|47.377|8.541", "Geneva|Switzerland|46.204|6.143", "Vienna|Austria|48.208|16.374",
			"Prague|Czech Republic|50.076|14.438", "Warsaw|Poland|52.230|21.012", "Krakow|Poland|50.065|19.945", "Budapest|Hungary|47.498|19.040",
			"Bucharest|Romania|44.427|26.103", "Sofia|Bulgaria|42.698|23.322", "Athens|Greece|37.984|23.728", "Belgrade|Serbia|44.787|20.457",
			"Zagreb|Croatia|45.815|15.982", "Rome|Italy|41.903|12.496", "Milan|Italy|45.464|9.190", "Naples|Italy|40.852|14.268",
			"Venice|Italy|45.441|12.316", "Florence|Italy|43.770|11.256", "Madrid|Spain|40.417|-3.704", "Barcelona|Spain|41.385|2.173",
			"Seville|Spain|37.389|-5.984", "Valencia|Spain|39.470|-0.376", "Lisbon|Portugal|38.722|-9.139", "Porto|Portugal|41.150|-8.611",
			"Copenhagen|Denmark|55.676|12.568", "Oslo|Norway|59.914|10.752", "Stockholm|Sweden|59.329|18.069", "Helsinki|Finland|60.170|24.938",
			"Reykjavik|Iceland|64.147|-21.943", "Kyiv|Ukraine|50.450|30.523", "Moscow|Russia|55.756|37.617", "Saint Petersburg|Russia|59.931|30.361",
			"Istanbul|Turkey|41.008|28.978", "Ankara|Turkey|39.934|32.860", "Tel Aviv|Israel|32.085|34.782", "Cairo|Egypt|30.044|31.236",
			"Dubai|United Arab Emirates|25.205|55.271", "Riyadh|Saudi Arabia|24.713|46.675", "Tehran|Iran|35.689|51.389",
			"Casablanca|Morocco|33.573|-7.590", "Marrakesh|Morocco|31.629|-7.981", "Tunis|Tunisia|36.806|10.181", "Lagos|Nigeria|6.524|3.379",
			"Nairobi|Kenya|-1.292|36.822", "Addis Ababa|Ethiopia|8.980|38.757", "Johannesburg|South Africa|-26.204|28.047",
			"Cape Town|South Africa|-33.925|18.424", "Mumbai|India|19.076|72.878", "Delhi|India|28.704|77.103", "Bangalore|India|12.972|77.595",
			"Kolkata|India|22.573|88.364", "Karachi|Pakistan|24.861|67.010", "Dhaka|Bangladesh|23.811|90.413", "Bangkok|Thailand|13.756|100.502",
			"Singapore|Singapore|1.352|103.820", "Kuala Lumpur|Malaysia|3.139|101.687", "Jakarta|Indonesia|-6.209|106.846", "Bali|Indonesia|-8.341|115.092",
			"Manila|Philippines|14.600|120.984", "Hanoi|Vietnam|21.028|105.834", "Ho Chi Minh City|Vietnam|10.823|106.630",
			"Hong Kong|China|22.320|114.169", "Shanghai|China|31.230|121.474", "Beijing|China|39.904|116.407", "Taipei|Taiwan|25.033|121.565",
			"Seoul|South Korea|37.567|126.978", "Tokyo|Japan|35.676|139.650", "Osaka|Japan|34.694|135.502", "Sydney|Australia|-33.869|151.209",
			"Melbourne|Australia|-37.814|144.963", "Brisbane|Australia|-27.470|153.026", "Perth|Australia|-31.950|115.860",
			"Auckland|New Zealand|-36.849|174.763", "New York|United States|40.713|-74.006", "Boston|United States|42.360|-71.059",
			"Washington|United States|38.907|-77.037", "Miami|United States|25.762|-80.192", "Atlanta|United States|33.749|-84.388",
			"Chicago|United States|41.878|-87.630", "Houston|United States|29.760|-95.370", "Dallas|United States|32.777|-96.797",
			"Denver|United States|39.739|-104.990", "Phoenix|United States|33.448|-112.074", "Las Vegas|United States|36.170|-115.140",
			"Los Angeles|United States|34.052|-118.244", "San Francisco|United States|37.775|-122.419", "Seattle|United States|47.606|-122.332",
			"Honolulu|United States|21.307|-157.858", "Anchorage|United States|61.218|-149.900", "Toronto|Canada|43.653|-79.383",
			"Montreal|Canada|45.502|-73.567", "Vancouver|Canada|49.283|-123.121", "Calgary|Canada|51.045|-114.072",
			"Mexico City|Mexico|19.433|-99.133", "Cancun|Mexico|21.162|-86.851", "Havana|Cuba|23.113|-82.366", "Bogota|Colombia|4.711|-74.072",
			"Lima|Peru|-12.046|-77.043", "Santiago|Chile|-33.449|-70.669", "Buenos Aires|Argentina|-34.604|-58.382",
			"Sao Paulo|Brazil|-23.551|-46.633", "Rio de Janeiro|Brazil|-22.907|-43.173",
		};

		static readonly List<Tuple<string, string, double, double>> places_ = PLACES.Select( p => p.Split( '|' ) ).Select( p =>
			Tuple.Create( p[0], p[1], double.Parse( p[2], CultureInfo.InvariantCulture ), double.Parse( p[3], CultureInfo.InvariantCulture ) ) ).ToList();

		/// <summary>
		/// The nearest place to the position as (place, country, meters away), or null when none lies
		/// within max_meters.
		/// </summary>
		public static Tuple<string, string, long> nearest_place( double latitude, double longitude, long max_meters )
		{
			var nearest = places_.Select( p => Tuple.Create( p.Item1, p.Item2,
				(long)GeoCalculator.GetDistance( latitude, longitude, p.Item3, p.Item4, 1, DistanceUnit.Meters ) ) ).OrderBy( p => p.Item3 ).First();
			return nearest.Item3 <= max_meters ? nearest : null;
		}
	}
}
