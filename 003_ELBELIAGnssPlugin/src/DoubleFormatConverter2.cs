/*
 * Converts doubles to display text and back; a successful parse in ConvertBack stores the typed
 * text, so the next Convert returns it once unchanged instead of reformatting the value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.Gnss.Plugin {
    public class DoubleFormatConverter2 : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            if (value is not double dblVal) {
                return null;
            }

            if (parameter is not string formatString || string.IsNullOrEmpty(formatString)) {
                formatString = "{0:0.####}";
            }

            // For example, typing "1.50" parses to 1.5 and "1.50" is shown rather than "1.5";
            // clearing the stored text makes later calls use the format again.
            var cbString = _lastConvertBackString ?? string.Format(formatString, value);
            _lastConvertBackString = null;
            return cbString;
        }

        private string? _lastConvertBackString;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            if (value is not string stringVal) {
                return null;
            }

            if (double.TryParse(stringVal, out double num)) {
                _lastConvertBackString = stringVal;
                return num;
            }
            return null;
        }
    }
}
