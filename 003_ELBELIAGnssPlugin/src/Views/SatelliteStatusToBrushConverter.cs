/*
 * Chooses the brushes and stroke width used to draw a satellite by its status. Convert accepts
 * either a SatelliteData, taking its status and signal percentage, or a bare SatelliteStatus. It
 * picks the result from the status and from the ConvertType given as the binding parameter.
 * Conversion is one-way: ConvertBack throws.
 */
#region Imports

using System;
using System.Windows.Data;
using System.Windows.Media;

using ELBELIA.Gnss.Plugin.ViewModels;

#endregion

namespace ELBELIA.Gnss.Plugin.Views;

#region Public Class - SatelliteStatusToBrushConverter

/// <summary> Converter for satellite status to color.</summary>
public class SatelliteStatusToBrushConverter : IValueConverter
{
    #region Nested Types

    /// <summary>
    /// Selects which visual property a binding asks for. The parameter is read as an integer, so 0
    /// is Foreground, 1 Stroke, 2 StrokeThickness and 3 Text; a XAML string such as "2" works too.
    /// </summary>
    public enum ConvertType
    {
        Foreground,
        Stroke,
        StrokeThickness,
        Text
    }

    #endregion

    #region Public Methods

    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        ConvertType type = ConvertType.Foreground;
        var sat = value as SatelliteData;
        // A bare SatelliteStatus leaves signal at 0, so the Inactive and WaasEgnos cases take
        // their weak-signal branches.
        int signal = 0;
        if (sat != null)
        {
            signal = sat.SignalStrengthPercentage;
            value = sat.SatelliteStatus;
        }

        // With no parameter the result is Foreground. An integer outside the enum still casts and
        // falls to each status's default case; for example, 7 with Gps yields the Foreground fill.
        if (parameter != null) type = (ConvertType)System.Convert.ToInt32(parameter);
        if (value is SatelliteStatus)
        {
            var tp = (SatelliteStatus) value;
            switch (tp)
            {
                case SatelliteStatus.Gps:
                    switch (type)
                    {
                        case ConvertType.StrokeThickness:
                            return 1.0;
                        case ConvertType.Stroke:
                            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B5E20"));
                        case ConvertType.Text:
                            return Brushes.White;
                        default:
                            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    }
                case SatelliteStatus.Glonass:
                    switch (type)
                    {
                        case ConvertType.StrokeThickness:
                            return 1.0;
                        case ConvertType.Stroke:
                            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6F00"));
                        case ConvertType.Text:
                            return Brushes.Black;
                        default:
                            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    }
                // A signal above 1 draws an inactive satellite in red: 5 gives thickness 2.0,
                // DarkRed text and a Red stroke. At 0 or 1 it uses DimGray and thickness 1.0, and
                // the fill is always transparent.
                case SatelliteStatus.Inactive:
                    switch (type)
                    {
                        case ConvertType.StrokeThickness:
                            return signal <= 1 ? 1.0 : 2.0;
                        case ConvertType.Foreground:
                            return Brushes.Transparent;
                        case ConvertType.Text:
                            return signal <= 1 ? Brushes.DimGray : Brushes.DarkRed;
                        default:
                            return signal <= 1 ? new SolidColorBrush(Colors.DimGray) : Brushes.Red;
                    }
                // A zero signal switches stroke and fill to eight-digit ARGB colors, which makes
                // them partly transparent. Text uses a threshold of 1 instead, so a signal of 1
                // gets solid colors but DimGray text.
                case SatelliteStatus.WaasEgnos:
                    switch (type)
                    {
                        case ConvertType.StrokeThickness:
                            return 1.0;
                        case ConvertType.Stroke:
                            return signal <= 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AF01579B")) : 
                                                 new SolidColorBrush((Color)ColorConverter.ConvertFromString("#01579B"));
                        case ConvertType.Text:
                            return signal <= 1 ? Brushes.DimGray : Brushes.Black;
                        default:
                            return signal <= 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3F4FC3F7")) :
                                                 new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4FC3F7"));
                    }
                default:
                    // Any status outside these four throws. A value that is neither SatelliteData
                    // nor SatelliteStatus returns null instead.
                    throw new ArgumentOutOfRangeException();
            }
                
        }

        return null;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    #endregion
}
#endregion
