// Stand-in for the platform's client value DTOs (formatted numbers, instant values, named values) sent to the browser.
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class ClientFormattedDoubleValue
    {
        public ClientFormattedDoubleValue()
        {
        }

        public ClientFormattedDoubleValue(FormattedDataSample formattedDataSample)
        {
            if (formattedDataSample == null)
            {
                return;
            }

            this.Value = formattedDataSample.Value;
            this.FullValue = formattedDataSample.DisplayValue;
            this.FormattedValue = NumberPart(formattedDataSample.DisplayValue, formattedDataSample.Value);
        }

        public ClientFormattedDoubleValue(double? value, string formattedValue, string fullValue)
        {
            this.Value = value;
            this.FormattedValue = formattedValue;
            this.FullValue = fullValue;
        }

        public double? Value { get; set; }

        // The number as text, without unit.
        [JsonProperty]
        public string FormattedValue { get; private set; }

        // The number with its unit symbol.
        [JsonProperty]
        public string FullValue { get; private set; }

        public static ClientFormattedDoubleValue Create(double value, Quantity quantity)
        {
            if (quantity == null)
            {
                string text = FormatNumber(value);
                return new ClientFormattedDoubleValue(value, text, text);
            }

            FormattedDoubleValue formatted = quantity.ConvertAndFormatToDisplayUnit(value);
            string formattedValue = formatted?.FormattedValue ?? FormatNumber(value);
            string symbol = quantity.DisplayConfiguration?.DisplayUnit?.Symbol ?? quantity.Unit?.Symbol;
            string fullValue = string.IsNullOrEmpty(symbol) || formatted?.Value == null ? formattedValue : formattedValue + " " + symbol;
            return new ClientFormattedDoubleValue(formatted == null ? value : formatted.Value, formattedValue, fullValue);
        }

        public static ClientFormattedDoubleValue CreateEmpty()
        {
            return new ClientFormattedDoubleValue(null, string.Empty, string.Empty);
        }

        internal static string FormatNumber(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
        }

        // "12.5 m³/s" gives "12.5": the display text without its trailing unit.
        private static string NumberPart(string displayValue, double? value)
        {
            if (string.IsNullOrWhiteSpace(displayValue))
            {
                return FormatNumber(value);
            }

            string text = displayValue.Trim();
            int lastSpace = text.LastIndexOf(' ');
            if (lastSpace > 0 && !double.TryParse(text.Substring(lastSpace + 1), NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            {
                return text.Substring(0, lastSpace).TrimEnd();
            }

            return text;
        }
    }

    public class ClientInstantValue : ClientFormattedDoubleValue
    {
        public ClientInstantValue(FormattedDataSample formattedDataSample)
            : base(formattedDataSample)
        {
            if (formattedDataSample != null)
            {
                this.Time = formattedDataSample.Time;
                this.IsValid = formattedDataSample.IsValid && formattedDataSample.Value.HasValue;
            }
        }

        private ClientInstantValue()
            : base(null, string.Empty, string.Empty)
        {
        }

        [JsonProperty]
        public DateTime? Time { get; private set; }

        [JsonProperty]
        public bool IsValid { get; private set; }

        public static new ClientInstantValue CreateEmpty()
        {
            return new ClientInstantValue();
        }
    }

    public static class ClientInstantValueExtensions
    {
        public static IEnumerable<ClientInstantValue> AsEnumerable(this ClientInstantValue value)
        {
            return value == null ? Enumerable.Empty<ClientInstantValue>() : new[] { value };
        }
    }

    // A name with a number, as indicators compute it.
    public class NamedValue
    {
        public string Name { get; set; }

        public double? Value { get; set; }
    }

    public class ClientNamedValue
    {
        public string Name { get; set; }

        public ClientFormattedDoubleValue Value { get; set; }
    }

    public class ClientDoubleNamedValue
    {
        public ClientDoubleNamedValue(NamedValue namedValue, Quantity quantity, DataSampleValidityStatus dataSampleValidityStatus)
        {
            this.Name = namedValue?.Name;
            this.Value = namedValue?.Value is double value ? ClientFormattedDoubleValue.Create(value, quantity) : ClientFormattedDoubleValue.CreateEmpty();
            this.ValidityStatus = dataSampleValidityStatus;
        }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public ClientFormattedDoubleValue Value { get; private set; }

        [JsonProperty]
        public DataSampleValidityStatus ValidityStatus { get; private set; }
    }
}
