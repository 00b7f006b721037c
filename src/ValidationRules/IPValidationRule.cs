/*
 * Validates WPF-bound text as a dotted IPv4 address, returning a failure message otherwise.
 */
using System.Linq;
using System.Net;
using System.Windows.Controls;

namespace EldeTra.ValidationRules
{
    public class IPValidationRule : ValidationRule
    {
        public bool IsValidIPAddress(string addr)
        {


            if (string.IsNullOrWhiteSpace(addr))
                return false;

            // IPAddress.TryParse also accepts short forms and IPv6. Requiring exactly three dots
            // rejects "10.1" (one dot) and "::1" (none).
            if (addr.Count(ch => ch == '.') != 3)
                return false;

            return IPAddress.TryParse(addr, out _);
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null or non-string value becomes "" and fails.
            var theText = (value as string) ?? string.Empty;
            if (IsValidIPAddress(theText) == false)
            {
                return new ValidationResult(false, "아이피로 입력");
            }
            return ValidationResult.ValidResult;
        }
    }
}
