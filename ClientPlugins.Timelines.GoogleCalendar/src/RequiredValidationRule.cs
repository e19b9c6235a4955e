/*
 * A WPF validation rule that fails any value whose text is empty, treating null as empty, and
 * passes everything else.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var validationResult = new ValidationResult(true, null);

            if (value == null)
                value = string.Empty;

            // Text of only spaces still has a nonzero length, so it passes this check.
            if (value.ToString().Length <= 0)
            {
                validationResult = new ValidationResult(false, "Field must be filled in");
            }

            return validationResult;
        }
    }
}
