// Stand-in for the platform's string helpers (culture formatting, JSON escaping, camel case).
using System.Globalization;
using Newtonsoft.Json;

namespace FendaVia.Em2s
{
    public static class StringHelper
    {
        public static string FormatInvariantCulture(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string FormatCurrentCulture(string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        // Escapes a value for use between the quotes of a hand-built JSON string; null gives an empty text.
        public static string ToJsonString(this string value)
        {
            if (value is null)
            {
                return string.Empty;
            }

            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }

        public static string ToCamelCase(this string value)
        {
            if (string.IsNullOrEmpty(value) || char.IsLower(value[0]))
            {
                return value;
            }

            return char.ToLowerInvariant(value[0]) + value.Substring(1);
        }
    }
}
