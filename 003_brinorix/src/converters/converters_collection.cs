using System.Windows;
using brinorix.converters;

namespace brinorix
{
	/// <summary>
	/// The converter keys the shell's XAML looks up; app.xaml merges it into the application
	/// resources, so they resolve everywhere.
	/// </summary>
	public class converters_collection : ResourceDictionary
	{
		public converters_collection()
		{
			// the rating buttons show small pictures (34 px, twice that for high-dpi screens)
			Add( "path_to_image_converter", new path_to_image_converter { decode_width = 68 } );
			// the export strip's thumbnails: the item's thumbnail path
			Add( "thumb_cache_item_to_img_source", new path_to_image_converter { decode_width = 80 } );
			Add( "bool_to_vis", new BooleanToVisibilityConverter { TrueValue = Visibility.Visible } );
			Add( "bool_to_badge", new bool_to_badge_converter() );
		}
	}
}
