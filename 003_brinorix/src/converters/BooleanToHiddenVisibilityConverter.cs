/*
 * Maps a bool to Visibility for bindings, and any input that is not a bool, null included, counts
 * as false. FalseValue defaults to Hidden, which keeps the element's layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace brinorix.converters
{
  public class BooleanToHiddenVisibilityConverter : IValueConverter {
    public Visibility TrueValue { get; set; }
    public Visibility FalseValue { get; set; } = Visibility.Hidden;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      var b                 = false;
      if (value is bool)
        b                   = (bool) value;
      return b ? TrueValue : FalseValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      // True only for a Visibility equal to TrueValue, which defaults to Visible.
      var v                 = value as Visibility?;
      return v == TrueValue;
    }
  }
}
