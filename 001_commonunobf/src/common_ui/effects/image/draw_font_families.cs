using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media;
using log4net;

namespace common_ui.effects.image
{
	/// <summary>
	/// The installed font families for the text effects; listing them is slow, so it is done once in
	/// the background at start-up.
	/// </summary>
	public class draw_font_families
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static draw_font_families inst { get; } = new draw_font_families();

		private IReadOnlyList<FontFamily> families_ = new List<FontFamily>();

		private draw_font_families()
		{
		}

		/// <summary>
		/// Sorted by name; empty until load_async has finished.
		/// </summary>
		public IReadOnlyList<FontFamily> families { get { lock( this ) return families_; } }

		public void load_async()
		{
			Task.Run( () =>
			{
				try
				{
					var list = Fonts.SystemFontFamilies.OrderBy( f => f.Source ).ToList();
					lock( this )
						families_ = list;
					logger.Debug( "loaded " + list.Count + " font families" );
				}
				catch( Exception e )
				{
					logger.Error( "can't load the font families: " + e.Message );
				}
			} );
		}
	}
}
