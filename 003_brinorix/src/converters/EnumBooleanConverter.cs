using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace brinorix.converters
{
  /// <summary>
  /// Binds an enum to radio-style booleans. The parameter names one member. Convert is true when
  /// the value equals it. ConvertBack returns that member when its button is checked, and leaves the
  /// value as it is when the button is unchecked by another one of its group.
  /// </summary>
  public class EnumBooleanConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter,
                          CultureInfo culture) {
      string parameterString                    = parameter as string;
      if (parameterString == null)
        return DependencyProperty.UnsetValue;

      // Values not defined in the enum give UnsetValue rather than false.
      if (Enum.IsDefined(value.GetType(), value) == false)
        return DependencyProperty.UnsetValue;

      object parameterValue                     = Enum.Parse(value.GetType(), parameterString);

      return parameterValue.Equals(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                              CultureInfo culture) {
      string parameterString = parameter as string;
      if (parameterString == null)
        return DependencyProperty.UnsetValue;
      if (Equals(value, false))
        return Binding.DoNothing;

      return Enum.Parse(targetType, parameterString);
    }
  }
}
