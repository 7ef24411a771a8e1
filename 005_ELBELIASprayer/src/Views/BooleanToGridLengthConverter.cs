/*
 * WPF value converter that turns true into a one-star GridLength, which takes the remaining space,
 * and false into Auto, which sizes to content. It works in one direction only, and any value that
 * is not a bool throws on the cast.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Sprayer.Views
{
    public class BooleanToGridLengthConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var truedat = (bool)value;
            return (truedat ? new GridLength(1, GridUnitType.Star) : new GridLength(1, GridUnitType.Auto));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
