/*
 * WPF validation rule that accepts only a string parsing to a double above zero. Zero, negatives,
 * non-string values and unparsable text all fail with an empty message. Parsing uses the current
 * culture, not the cultureInfo argument.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin;

public class NonZeroDoubleValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        string valueString = value as string;

        if (valueString == null)
        {
            return new ValidationResult(false, @"");
        }

        if (!double.TryParse(valueString, out double result))
        {
            return new ValidationResult(false, @"");
        }

        if (result <= 0)
        {
            return new ValidationResult(false, @"");
        }

        return new ValidationResult(true, @"");
    }
}
