/*
 * Turns a GNSS position into a brush for WPF bindings, so the fix quality shows as a colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

public class SignalStrengthBrushConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any other type fails this pattern and falls through to the DimGray return at the
        // end.
        if (value is GARRINIX.Positioning.GnssPosition data)
        {
            switch (data.FixQuality)
            {
                case GARRINIX.Positioning.FixQuality.Invalid:
                    return System.Windows.Media.Brushes.DimGray;
                case GARRINIX.Positioning.FixQuality.Simulation:
                    return System.Windows.Media.Brushes.Gold;
                case GARRINIX.Positioning.FixQuality.GPS:
                    return System.Windows.Media.Brushes.ForestGreen;
                case GARRINIX.Positioning.FixQuality.DGPS:
                    return System.Windows.Media.Brushes.LawnGreen;
                // PPS, RTK and RTKFloat all share one brush, so the colour does not tell them
                // apart.
                case GARRINIX.Positioning.FixQuality.PPS:
                case GARRINIX.Positioning.FixQuality.RTK:
                case GARRINIX.Positioning.FixQuality.RTKFloat:
                    return System.Windows.Media.Brushes.DeepSkyBlue;
                case GARRINIX.Positioning.FixQuality.DeadReckoning:
                case GARRINIX.Positioning.FixQuality.Manual:
                    return System.Windows.Media.Brushes.Orange;
                // Any fix quality not named above, such as a value cast from an unlisted number,
                // shows as Red.
                default:
                    return System.Windows.Media.Brushes.Red;
            }
        }
        // With no position the result matches the Invalid case, so "no data" and "no fix" look the
        // same.
        return System.Windows.Media.Brushes.DimGray;
    }

    /// <summary>
    /// The converter works one way only, so a TwoWay or OneWayToSource binding throws here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
