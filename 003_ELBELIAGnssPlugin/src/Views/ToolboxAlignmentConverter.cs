using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin.Views
{
    /// <summary>
    /// Converts a boolean selection into a Stretch alignment or a Center alignment.
    /// </summary>
    public class ToolboxAlignmentConverter :
        IValueConverter
    {
        #region IValueConverter Members

        // Converts a boolean selection into a HorizontalAlignment value, or a VerticalAlignment value when a parameter is given.
        public object Convert(
            object value, 
            Type targetType, 
            object parameter,
            CultureInfo culture)
        {
            // Only a boxed true gives Stretch. False, null or any non-bool value gives Center.
            if (value is bool && (bool)value)
            {
                // The parameter's value is never read. Any non-null parameter, even "false",
                // switches the result to VerticalAlignment, so it must match the target property.
                if (parameter == null)
                {
                    return HorizontalAlignment.Stretch;
                }
                else
                {
                    return VerticalAlignment.Stretch;
                }
            }
            else
            {
                if (parameter == null)
                {
                    return HorizontalAlignment.Center;
                }
                else
                {
                    return VerticalAlignment.Center;
                }
            }
        }

        // Does not support conversion back.
        public object ConvertBack(
            object value, 
            Type targetType, 
            object parameter,
            CultureInfo culture)
        {
            // Bindings that use this converter must be one-way.
            throw new NotSupportedException();
        }

        #endregion
    }
}
