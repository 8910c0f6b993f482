// Stand-in for the platform's web service argument checks: each failure throws an ArgumentException (or
// ArgumentNullException) naming the argument.
using System.Globalization;

namespace FendaVia.Influx
{
    public static class WebServiceValidationHelper
    {
        public static Guid ParseGuidId(string value, string name)
        {
            IsNotNullOrWhiteSpace(value, name);
            if (!Guid.TryParse(value, out var id))
            {
                throw new ArgumentException($"'{value}' is not a valid id.", name);
            }

            return id;
        }

        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void IsNotNullOrWhiteSpace(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static void IsValidId(Guid id, string name)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("The id must not be empty.", name);
            }
        }

        // Invariant-culture date and time; a value without a time zone is taken as UTC. The result is UTC (Kind Utc).
        public static DateTime ParseDateTime(string value, string name)
        {
            IsNotNullOrWhiteSpace(value, name);
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
            {
                throw new ArgumentException($"'{value}' is not a valid date and time.", name);
            }

            return time;
        }
    }
}
