using System;
using System.Globalization;
using System.Windows.Data;

namespace brinorix.converters
{
	/// <summary>
	/// true -> a small "!" badge, anything else -> no badge (null).
	/// </summary>
	public class bool_to_badge_converter : IValueConverter
	{
		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			return value is bool b && b ? "!" : null;
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotSupportedException();
		}
	}
}
