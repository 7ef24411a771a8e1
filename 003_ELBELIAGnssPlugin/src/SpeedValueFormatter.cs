/*
 * Formats Speed values for display, choosing a unit from the unit system, and parses text of a
 * number followed by a unit's short string back into a Speed. GetUnit and GetValue apply the same
 * 0.5 threshold, so the printed number and its unit agree.
 */
using System;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using GARRINIX.Units;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Property value formatter for <see cref="Speed"/> values.
    /// </summary>
    public class SpeedValueFormatter : IDevicePropertyValueFormatter
    {
        /// <inheritdoc />
        public string GetValueAsString(object value, Units unit)
        {
            if (value is Speed speed)
            {
                // E.g. 0.4 km/h in Metric falls below the 0.5 threshold, so it prints as about
                // 0.11 in meters per second, with two decimals.
                var speedValue = GetValue(speed, unit);
                var speedUnit = GetUnit(speed, unit).ToShortString();
                return $"{speedValue:N2} {speedUnit}";
            }
            // Non-Speed values use their own ToString; null yields null.
            return value?.ToString();
        }

        /// <inheritdoc />
        public object GetValueFromString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Splits on single spaces: the first part is the number, and the optional second
                // part is the unit.
                var parts = value.Split(' ');

                if (parts.Length > 0)
                {
                    //Parse
                    var rawValue = parts[0];
                    var valueAsDouble = Convert.ToDouble(rawValue.Trim());

                    //Convert
                    if (parts.Length > 1)
                    {
                        var rawUnits = parts[1];

                        if (rawUnits.Equals(Unit.KilometersPerHour.ToShortString()))
                        {
                            return new Speed { KilometersPerHour = valueAsDouble };
                        }

                        if (rawUnits.Equals(Unit.MetersPerSecond.ToShortString()))
                        {
                            return new Speed { MetersPerSecond = valueAsDouble };
                        }

                        if (rawUnits.Equals(Unit.FeetPerSecond.ToShortString()))
                        {
                            return new Speed { FeetPerSecond = valueAsDouble };
                        }

                        if (rawUnits.Equals(Unit.MilesPerHour.ToShortString()))
                        {
                            return new Speed { MilesPerHour = valueAsDouble };
                        }
                    }

                    // Without a unit part, or with a unit matching none of the four short strings,
                    // the number goes to the Speed constructor.
                    return new Speed(valueAsDouble);
                }
            }

            // Null or empty text gives the default Speed.
            return default(Speed);
        }

        public static Unit GetUnit(Speed value, Units unit)
        {
            switch (unit)
            {
                case Units.Metric:
                case Units.MetricRelative:
                    {
                        // Switches to the smaller unit at or below 0.5 of the larger one, so slow
                        // speeds are not shown as 0.00.
                        return value.KilometersPerHour > .5 ? Unit.KilometersPerHour : Unit.MetersPerSecond;
                    }
                case Units.Standard:
                    {
                        return value.MilesPerHour > .5 ? Unit.MilesPerHour : Unit.FeetPerSecond;
                    }
                default:
                    {
                        // Any other unit system falls back to meters per second.
                        return Unit.MetersPerSecond;
                    }
            }
        }

        public static double GetValue(Speed value, Units unit)
        {
            switch (unit)
            {
                case Units.Metric:
                case Units.MetricRelative:
                    {
                        return value.KilometersPerHour > .5 ? value.KilometersPerHour : value.MetersPerSecond;
                    }
                case Units.Standard:
                    {
                        return value.MilesPerHour > .5 ? value.MilesPerHour : value.FeetPerSecond;
                    }
                default:
                    {
                        return value.MetersPerSecond;
                    }
            }
        }
    }
}
