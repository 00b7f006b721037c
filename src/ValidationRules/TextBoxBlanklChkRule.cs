/*
 * WPF validation rule that rejects empty text. Null becomes "" and fails, but whitespace-only text
 * passes because only the length is checked.
 */
using System.Windows.Controls;

namespace EldeTra.ValidationRules
{
    public class TextBoxBlanklChkRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var theText = ((string)value) ?? string.Empty;
            if (theText.Length == 0)
            {
                return new ValidationResult(false,
                    "여기를 채워주세요.");
            }
            return ValidationResult.ValidResult;
        }
    }
}
