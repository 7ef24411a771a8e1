using System;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Provides an Inverse ValueConverter for Visibility: a null value shows the control, any other value collapses it. 
///     This converter is useful for toggling a HintTextBox.Visibility binding depending on whether text is entered.
/// </summary>
public class InverseNullToVisibilityConverter :
    IValueConverter
{
    #region IValueConverter Members
        
    /// <summary>
    /// Converts the binding value to Visibility.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only null shows the control. An empty string is not null, so it collapses the control
        // too.
        return (value == null ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Does not support conversion from Visibility value back to the binding value.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Throws, so this converter is for one-way bindings only.
        throw new NotSupportedException();
    }

    #endregion
}
