using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ELBELIA.Gnss.Plugin.Helpers;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using DorneBex.Gis.Controls.Map;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views;

public class SignalStrengthBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Brushes hands out shared frozen brushes, so no new brush is created per call.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null, or anything that is not a GnssPosition, shows the same grey as NoFix.
        if (value is DorneBex.Gis.Positioning.GnssPosition data)
        {
            switch (data.FixQuality)
            {
                case DorneBex.Gis.Positioning.FixQuality.NoFix:
                    return System.Windows.Media.Brushes.DimGray;
                case DorneBex.Gis.Positioning.FixQuality.Simulator:
                    return System.Windows.Media.Brushes.Gold;
                case DorneBex.Gis.Positioning.FixQuality.AutonomousGps:
                    return System.Windows.Media.Brushes.ForestGreen;
                case DorneBex.Gis.Positioning.FixQuality.DifferentialGps:
                    return System.Windows.Media.Brushes.LawnGreen;
                case DorneBex.Gis.Positioning.FixQuality.PpsMode:
                // PPS and both RTK states share one colour.
                case DorneBex.Gis.Positioning.FixQuality.RtkFixed:
                case DorneBex.Gis.Positioning.FixQuality.RtkFloat:
                    return System.Windows.Media.Brushes.DeepSkyBlue;
                case DorneBex.Gis.Positioning.FixQuality.DeadReckoning:
                case DorneBex.Gis.Positioning.FixQuality.Manual:
                    return System.Windows.Media.Brushes.Orange;
                default:
                    // Any FixQuality value not listed above falls back to red.
                    return System.Windows.Media.Brushes.Red;
            }
        }
        return System.Windows.Media.Brushes.DimGray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // One-way only. A two-way binding throws when the target pushes a value back.
        throw new NotSupportedException();
    }
}
