/*
 * Converts FixType values to and from pick-list text and integers. One dictionary keyed by display
 * string serves both directions.
 */
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.DeviceProperties;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    public class FixTypePropertyFormatter : PickListValueFormatter
    {
        /// <summary>
        /// Keys must be distinct. If a resource string equalled another key, constructing the
        /// formatter would throw ArgumentException.
        /// </summary>
        private readonly Dictionary<string, FixType> _fixTypeValuesMap = new()
        {
            { "3D", FixType.ThreeDimensional },
            { "2D", FixType.TwoDimensional },
            { Properties.Resources.Unknown, FixType.Unknown },
            { Properties.Resources.NotAvailableAbbreviation, FixType.NotAvailable }
        };

        public override IList<string> PickListValues => _fixTypeValuesMap
            .Select((pair) => pair.Key)
            .ToList();

        public override int? GetValueAsInt(object value)
        {
            if (value is FixType fixType)
            {
                return (int)fixType;
            }

            return null;
        }

        public override string GetValueAsString(object? value, Units unit)
        {
            // Searches the dictionary by value. Anything that is not a listed FixType yields null,
            // and the unit is ignored.
            var result = _fixTypeValuesMap
                .Where((pair) => value is FixType fixType && pair.Value == fixType)
                .Select((pair) => pair.Key)
                .FirstOrDefault();
            return result;
        }

        public override object GetValueFromInt(int value)
        {
            // There is no range check, so any integer produces a FixType, whether or not it is a
            // defined member.
            return (FixType)value;
        }

        public override object GetValueFromString(string value)
        {
            // An unmatched string yields default(FixType), the member with numeric value 0, rather
            // than an error.
            var result = _fixTypeValuesMap
                .Where((pair) => pair.Key == value)
                .Select((pair) => pair.Value)
                .FirstOrDefault();
            return result;
        }
    }
}
