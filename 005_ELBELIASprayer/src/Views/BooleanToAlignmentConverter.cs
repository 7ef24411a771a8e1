/*
 * WPF value converter that turns true into VerticalAlignment.Stretch and false into Center. It
 * works in one direction only. The cast to bool throws when the bound value is null or not a bool.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Sprayer.Views
{
    public class BooleanToAlignmentConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var truedat = (bool)value;
            return (truedat ? VerticalAlignment.Stretch : VerticalAlignment.Center);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
