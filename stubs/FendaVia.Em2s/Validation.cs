// Stand-in for the platform's argument validation helpers and object validation results.
namespace FendaVia.Em2s
{
    public static class ValidationHelper
    {
        public static void IsNotNull<T>(this T value, string name = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        public static void IsNotNull(object value, string name = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        public static void AllItemsAreNotNull<T>(IEnumerable<T> items, string name = null)
        {
            IsNotNull((object)items, name);
            if (items.Any(item => item is null))
            {
                throw new ArgumentException("The collection contains a null item.", name ?? "items");
            }
        }

        public static void IsValidGuid(string value, string name)
        {
            if (!Guid.TryParse(value, out _))
            {
                throw new ArgumentException($"'{value}' is not a valid identifier.", name);
            }
        }

        public static void IsUtcDateTime(this DateTime? value, string name = null)
        {
            if (value.HasValue)
            {
                IsUtcDateTime(value.Value, name);
            }
        }

        public static void IsUtcDateTime(DateTime value, string name = null)
        {
            if (value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The date time must be expressed in UTC.", name ?? "value");
            }
        }

        public static void HasNoMillisecond(this DateTime? value, string name = null)
        {
            if (value.HasValue && value.Value.Ticks % TimeSpan.TicksPerSecond != 0)
            {
                throw new ArgumentException("The date time must not have a fraction of second.", name ?? "value");
            }
        }

        public static void IsNotNullOrWhiteSpace(this string value, string name = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name ?? "value");
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("The value must not be empty.", name ?? "value");
            }
        }

        public static void IsGreaterOrEqualThan<T>(T value, T min, string name = null) where T : IComparable<T>
        {
            IsNotNull((object)value, name);
            if (value.CompareTo(min) < 0)
            {
                throw new ArgumentOutOfRangeException(name ?? "value", value, $"The value must be greater than or equal to {min}.");
            }
        }
    }

    public static class ContractUtils
    {
        public static void Requires<TException>(bool condition) where TException : Exception
        {
            if (!condition)
            {
                throw (TException)Activator.CreateInstance(typeof(TException));
            }
        }
    }

    public enum ObjectValidationErrorType
    {
        Error,
    }

    public class ObjectValidationError
    {
        public ObjectValidationErrorType Type { get; set; }

        public string Message { get; set; }
    }

    public class ObjectValidationResult
    {
        public IEnumerable<ObjectValidationError> Errors { get; set; }
    }
}
