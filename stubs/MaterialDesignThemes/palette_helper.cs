// Stand-in for MaterialDesignThemes.Wpf's PaletteHelper, 2.x shape (package MaterialDesignThemes, not
// served by any registry here): replaces the application's theme brushes (keys of theme.xaml).
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf
{
	public class PaletteHelper
	{
		// sets the primary brushes from the swatch's light, mid and dark hues
		public void ReplacePrimaryColor( Swatch swatch )
		{
			set_hue( "PrimaryHueLight", swatch.light );
			set_hue( "PrimaryHueMid", swatch.mid );
			set_hue( "PrimaryHueDark", swatch.dark );
		}

		// swaps the base brushes between the light and the dark theme
		public void SetLightDark( bool isDark )
		{
			set_brush( "MaterialDesignPaper", isDark ? 0xFF303030 : 0xFFFAFAFA );
			set_brush( "MaterialDesignBackground", isDark ? 0xFF000000 : 0xFFFFFFFF );
			set_brush( "MaterialDesignBody", isDark ? 0xDDFFFFFF : 0xDD000000 );
			set_brush( "MaterialDesignDivider", isDark ? 0x1FFFFFFFu : 0x1F000000u );
		}

		static void set_hue( string name, Color color )
		{
			Application.Current.Resources[ name + "Brush" ] = new SolidColorBrush( color );
			// dark text on light hues, light text on dark ones
			double luminance = ( 0.299 * color.R + 0.587 * color.G + 0.114 * color.B ) / 255;
			set_brush( name + "ForegroundBrush", luminance > 0.6 ? 0xDD000000 : 0xFFFFFFFF );
		}

		static void set_brush( string key, uint argb )
		{
			var color = Color.FromArgb( (byte)( argb >> 24 ), (byte)( argb >> 16 ), (byte)( argb >> 8 ), (byte)argb );
			Application.Current.Resources[ key ] = new SolidColorBrush( color );
		}
	}
}
