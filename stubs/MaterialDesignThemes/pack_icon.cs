// Stand-in for MaterialDesignThemes.Wpf's PackIcon (package MaterialDesignThemes, not served by any
// registry here): an icon named by PackIconKind, drawn as a text glyph (template in Themes/Generic.xaml).
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition( "http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf" )]
[assembly: XmlnsPrefix( "http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign" )]
[assembly: ThemeInfo( ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly )]

namespace MaterialDesignThemes.Wpf
{
	// the kinds the program names; the sort criteria's icons are named (no numeric casts)
	public enum PackIconKind
	{
		/// <summary>
		/// The stub defines only these kinds; the real PackIconKind has a great many more, so a
		/// kind the program adds must also be added here and to glyphs_.
		/// </summary>
		Settings, Cog, WeatherNight, WhiteBalanceSunny, ThemeLightDark, ImageAlbum, FormatListBulleted,
		Star, MapMarkerMultipleOutline, MagnifyMinus, MagnifyPlus, Filter, Check, CloseBoxOutline,
		SortDescending, InformationOutline, Pin, Export, ShareVariantOutline, Facebook, Instagram, Twitter,
		Pencil, Person, Paw, City, FileOutline, Date, RotateRight, Bug, Email, Undo, ChartArc, TestTube,
		Ruler, FormatLetterCase, FileDocumentOutline, CalendarPlus, CalendarEdit, Heart, ShuffleVariant,
		Sort, ImageFilterCenterFocus, ImageOutline, ViewGrid, Camera, Cloud, Cellphone,
	}

	public class PackIcon : Control
	{
		static PackIcon()
		{
			DefaultStyleKeyProperty.OverrideMetadata( typeof( PackIcon ), new FrameworkPropertyMetadata( typeof( PackIcon ) ) );
		}

		// before glyph_key, whose default glyph reads it (static fields initialise in textual order)
		static readonly Dictionary<PackIconKind, string> glyphs_ = new Dictionary<PackIconKind, string>
		{
			[PackIconKind.Settings] = "\u2699", [PackIconKind.Cog] = "\u2699", [PackIconKind.WeatherNight] = "\u263E",
			[PackIconKind.WhiteBalanceSunny] = "\u2600", [PackIconKind.ThemeLightDark] = "\u25D0", [PackIconKind.ImageAlbum] = "\u25A4",
			[PackIconKind.FormatListBulleted] = "\u2630", [PackIconKind.Star] = "\u2605", [PackIconKind.MapMarkerMultipleOutline] = "\u2316",
			[PackIconKind.MagnifyMinus] = "\u2212", [PackIconKind.MagnifyPlus] = "+", [PackIconKind.Filter] = "\u25BD",
			[PackIconKind.Check] = "\u2713", [PackIconKind.CloseBoxOutline] = "\u2612", [PackIconKind.SortDescending] = "\u21E9",
			[PackIconKind.InformationOutline] = "\u24D8", [PackIconKind.Pin] = "\u2020", [PackIconKind.Export] = "\u21EA",
			[PackIconKind.ShareVariantOutline] = "\u2934", [PackIconKind.Pencil] = "\u270E", [PackIconKind.Person] = "\u263A",
			[PackIconKind.Paw] = "\u2042", [PackIconKind.City] = "\u2302", [PackIconKind.FileOutline] = "\u25AF",
			[PackIconKind.Date] = "\u25A6", [PackIconKind.RotateRight] = "\u21BB", [PackIconKind.Bug] = "\u2603",
			[PackIconKind.Email] = "\u2709", [PackIconKind.Undo] = "\u21B6", [PackIconKind.ChartArc] = "\u25D4",
			[PackIconKind.TestTube] = "\u2697", [PackIconKind.Ruler] = "\u21D4", [PackIconKind.FormatLetterCase] = "Aa",
			[PackIconKind.FileDocumentOutline] = "\u25A5", [PackIconKind.CalendarPlus] = "\u229E", [PackIconKind.CalendarEdit] = "\u25A7",
			[PackIconKind.Heart] = "\u2665", [PackIconKind.ShuffleVariant] = "\u2928", [PackIconKind.Sort] = "\u21C5",
			[PackIconKind.ImageFilterCenterFocus] = "\u25CE", [PackIconKind.ImageOutline] = "\u25A1", [PackIconKind.ViewGrid] = "\u25A6",
			[PackIconKind.Camera] = "\u25C9", [PackIconKind.Cloud] = "\u2601", [PackIconKind.Cellphone] = "\u25AE",
		};

		public static readonly DependencyProperty KindProperty = DependencyProperty.Register( "Kind", typeof( PackIconKind ),
			typeof( PackIcon ), new PropertyMetadata( PackIconKind.Settings, ( d, e ) => ( (PackIcon)d ).update_glyph() ) );

		public PackIconKind Kind
		{
			get { return (PackIconKind)GetValue( KindProperty ); }
			set { SetValue( KindProperty, value ); }
		}

		static readonly DependencyPropertyKey glyph_key = DependencyProperty.RegisterReadOnly( "glyph", typeof( string ),
			typeof( PackIcon ), new PropertyMetadata( glyph_of( PackIconKind.Settings ) ) );
		public static readonly DependencyProperty glyphProperty = glyph_key.DependencyProperty;

		// the text the template draws for Kind
		public string glyph
		{
			// The real PackIcon draws vector path data that it exposes in a read-only Data
			// property; this stub has no Data and offers this text glyph instead, so a template
			// bound to Data shows nothing here.
			get { return (string)GetValue( glyphProperty ); }
		}

		void update_glyph()
		{
			SetValue( glyph_key, glyph_of( Kind ) );
		}

		// a symbol from the fonts Windows ships; a kind without one shows its initial
		static string glyph_of( PackIconKind kind )
		{
			string glyph;
			return glyphs_.TryGetValue( kind, out glyph ) ? glyph : kind.ToString().Substring( 0, 1 );
		}

	}
}
