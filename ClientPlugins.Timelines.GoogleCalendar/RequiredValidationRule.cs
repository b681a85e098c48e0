/*
 * A WPF validation rule that rejects any value whose text is three characters or fewer, treating
 * null as empty text.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            
            object input = value;
            if (value == null) input = string.Empty;

            // For example, "abc" has length 3 and fails, while "abcd" passes.
            if (input.ToString().Length <= 3)
            {
                result = new ValidationResult(false, "Bigger than 3 symbols value expected");
            }

            return result;
        }
    }
}
