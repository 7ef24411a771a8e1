/*
 * Validates a WPF binding's port entry, accepting only whole numbers within the TCP/UDP port
 * range.
 */
using ELBELIA.Gnss.Plugin.Properties;
using System.Globalization;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin
{
    public class PortValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The value's text form is parsed, so "8080" passes while "0", "65536" or "abc" fail
            // with the resource message.
            if (int.TryParse(value.ToString(), out int port) && port >0 && port <= 65535)
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, Resources.NtripSetupViewModel_Invalid_Port_Value);
            }
        }
    }
}
