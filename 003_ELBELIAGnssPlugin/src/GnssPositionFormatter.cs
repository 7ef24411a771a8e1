/*
 * Converts GNSS position property values to and from text. Formatting ignores the unit, using the
 * position's own ToString and passing strings through unchanged; parsing reads comma-separated
 * latitude and longitude in the current culture.
 */
using System.Globalization;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class GnssPositionFormatter : IDevicePropertyValueFormatter
{
    public string GetValueAsString(object? value, Units unit)
    {
        switch (value)
        {
            case GnssPosition position:
            {
                return position.ToString();
            }
            case string str:
                return str;
            default:
                return null;
        }
    }

    public object? GetValueFromString(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        
        var parts = value.Split(',');
        // Any parts after the second, such as an altitude, are ignored.
        if (parts.Length < 2)
        {
            return null;
        }
        if (!GnssPosition.TryParse(parts[0], "DD.DDDDDDDDD", out double latitude, CultureInfo.CurrentCulture) ||
            !GnssPosition.TryParse(parts[1], "DD.DDDDDDDDD", out double longitude, CultureInfo.CurrentCulture))
        {
            return null;
        }
        // Altitude is NaN because the parsed text supplies only two coordinates.
        return new GnssPosition(latitude, longitude, double.NaN);
    }
}
