/*
 * WPF validation rule that rejects null values and values whose text is empty; whitespace-only
 * text passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin;

public class NonEmptyStringValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value == null)
        {
            return new ValidationResult(false, "This field is required.");
        }

        if (value.ToString()!.Length == 0)
        {
            return new ValidationResult(false, "This field is required.");
        }

        return new ValidationResult(true, null);
    }
}
