/*
 * Converts a WPF Color into a SolidColorBrush for bindings, and back again; anything else gives
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.Views.Converters
{
  public class ColorToBrushConverter: IValueConverter
  {
    #region Instance Methods

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is Color theColor)
      {
        // A new brush is created on every conversion.
        return new SolidColorBrush(theColor);
      }

      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is SolidColorBrush theColor)
      {
        return theColor.Color;
      }

      return null;
    }

    #endregion
  }
}
