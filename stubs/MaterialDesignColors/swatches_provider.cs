// Stand-in for MaterialDesignColors' SwatchesProvider and Swatch (package MaterialDesignColors, not
// served by any registry here): the Material palette's primary swatches with their 300/500/700 hues.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace MaterialDesignColors
{
	/// <summary>
	/// This Swatch keeps only three internal hues; the library's Swatch exposes its full primary
	/// and accent hue lists.
	/// </summary>
	public class Swatch
	{
		public Swatch( string name, Color light, Color mid, Color dark )
		{
			Name = name;
			this.light = light;
			this.mid = mid;
			this.dark = dark;
		}

		public string Name { get; }

		internal Color light { get; }
		internal Color mid { get; }
		internal Color dark { get; }
	}

	public class SwatchesProvider
	{
		public IEnumerable<Swatch> Swatches { get; } = palette_.Select( p => new Swatch( p[ 0 ],
			parse( p[ 1 ] ), parse( p[ 2 ] ), parse( p[ 3 ] ) ) ).ToList();

		static Color parse( string hex )
		{
			return (Color)ColorConverter.ConvertFromString( hex );
		}

		static readonly string[][] palette_ =
		{
			new[] { "red", "#E57373", "#F44336", "#D32F2F" },
			new[] { "pink", "#F06292", "#E91E63", "#C2185B" },
			new[] { "purple", "#BA68C8", "#9C27B0", "#7B1FA2" },
			new[] { "deeppurple", "#9575CD", "#673AB7", "#512DA8" },
			new[] { "indigo", "#7986CB", "#3F51B5", "#303F9F" },
			new[] { "blue", "#64B5F6", "#2196F3", "#1976D2" },
			new[] { "lightblue", "#4FC3F7", "#03A9F4", "#0288D1" },
			new[] { "cyan", "#4DD0E1", "#00BCD4", "#0097A7" },
			new[] { "teal", "#4DB6AC", "#009688", "#00796B" },
			new[] { "green", "#81C784", "#4CAF50", "#388E3C" },
			new[] { "lightgreen", "#AED581", "#8BC34A", "#689F38" },
			new[] { "lime", "#DCE775", "#CDDC39", "#AFB42B" },
			new[] { "yellow", "#FFF176", "#FFEB3B", "#FBC02D" },
			new[] { "amber", "#FFD54F", "#FFC107", "#FFA000" },
			new[] { "orange", "#FFB74D", "#FF9800", "#F57C00" },
			new[] { "deeporange", "#FF8A65", "#FF5722", "#E64A19" },
			new[] { "brown", "#A1887F", "#795548", "#5D4037" },
			new[] { "grey", "#E0E0E0", "#9E9E9E", "#616161" },
			new[] { "bluegrey", "#90A4AE", "#607D8B", "#455A64" },
		};
	}
}
