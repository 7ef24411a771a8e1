/*
 * Formats RadarFrequency values for a pick list. It shows hz/mph text when
 * DevicePropertyFormatter.DisplayUnits is Units.Us and hz/kph text otherwise.
 */
using System;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    internal class RadarFrequencyPickList : EnumPickListValueFormatter<RadarFrequency>
    {
        protected override string GetDisplayValue(RadarFrequency enumValue)
        {
            // DisplayUnits is read on every call, so a unit change shows on the next format. Each
            // mph figure is the kph figure times about 1.609, for example 10.06 × 1.609 ≈ 16.19.
            // Undefined values throw.
            return enumValue switch
            {
                RadarFrequency.F10_06KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "16.19 hz/mph" : "10.06 hz/kph",
                RadarFrequency.F16_32KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "26.2645 hz/mph" : "16.32 hz/kph",
                RadarFrequency.F26_11KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "42.02 hz/mph" : "26.11 hz/kph",
                RadarFrequency.F28_12KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "45.2548 hz/mph" : "28.12 hz/kph",
                RadarFrequency.F34_80KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "56.005 hz/mph" : "34.80 hz/kph",
                RadarFrequency.F36_11KPH => DevicePropertyFormatter.DisplayUnits == Units.Us ? "58.1134 hz/mph" : "36.11 hz/kph",
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
