using System.Windows.Media;

namespace common.util
{
	public static class constants
	{
		// place-name text once a location is known
		public static Color GEOCODING_COLOR => Color.FromRgb( 0x1E, 0x88, 0xE5 );

		// "No Location Info"
		public static Color GEOCODING_DISABLED_COLOR => Colors.Gray;
	}
}
