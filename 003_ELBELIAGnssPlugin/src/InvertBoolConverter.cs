/*
 * Negates a boolean for WPF bindings in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.Gnss.Plugin
{
    public class InvertBoolConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-boolean value makes the unboxing cast throw.
            var val = (bool)value;
            return !val;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Negation is its own inverse, so converting back reuses Convert.
            return this.Convert(value, targetType, parameter, culture);
        }
    }
}
