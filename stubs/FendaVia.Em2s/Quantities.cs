// Stand-in for the platform's quantities and units: a unit carries a factor and offset to its SI unit so values
// convert between units; a quantity formats values in its display unit.
using System.Globalization;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s
{
    public enum StandardQuantities
    {
        Volume,
        VolumicFlow,
        Precipitation,
        Factor,
        Rainfall,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SerializationStandardQuantityAttribute : Attribute
    {
        public StandardQuantities Quantity { get; set; }
    }

    public class Unit : EntityBase
    {
        public string Symbol { get; set; }

        // value in SI = value * Factor + Offset
        public double Factor { get; set; } = 1d;

        public double Offset { get; set; }

        public double ConvertTo(double value, Unit target)
        {
            if (target is null || ReferenceEquals(target, this))
            {
                return value;
            }

            var si = value * Factor + Offset;
            return (si - target.Offset) / target.Factor;
        }
    }

    public class DisplayConfiguration
    {
        public Unit DisplayUnit { get; set; }

        public int Decimals { get; set; } = 2;
    }

    public class Quantity : EntityBase
    {
        internal const string MissingDisplayValue = "---";

        public DisplayConfiguration DisplayConfiguration { get; set; }

        public Unit Unit { get; set; }

        public FormattedDoubleValue ConvertAndFormatToDisplayUnit(double? value)
        {
            return QuantityExtensions.ConvertAndFormatToDisplayUnit(this, value, DisplayConfiguration?.Decimals ?? 2);
        }

        internal double? ConvertToDisplayUnit(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return null;
            }

            var displayUnit = DisplayConfiguration?.DisplayUnit;
            return Unit != null && displayUnit != null ? Unit.ConvertTo(value.Value, displayUnit) : value.Value;
        }
    }

    public static class QuantityExtensions
    {
        public static FormattedDataSample ConvertAndFormatToDisplayUnit(this Quantity quantity, DataSample<double> sample)
        {
            if (sample is null)
            {
                return null;
            }

            var formatted = sample.IsMissing
                ? ConvertAndFormatToDisplayUnit(quantity, (double?)null, 2)
                : ConvertAndFormatToDisplayUnit(quantity, (double?)sample.Value, quantity?.DisplayConfiguration?.Decimals ?? 2);
            return new FormattedDataSample
            {
                Time = sample.Time,
                Value = formatted.Value,
                DisplayValue = formatted.FormattedValue,
                IsValid = sample.IsValid,
                Quality = DataSampleQuality.Unknown,
                Status = sample.Status,
            };
        }

        public static FormattedDoubleValue ConvertAndFormatToDisplayUnit(this Quantity quantity, double value, int decimals)
        {
            return ConvertAndFormatToDisplayUnit(quantity, (double?)value, decimals);
        }

        // A null quantity keeps the value as is; a missing or non-finite value gives no value and "---".
        internal static FormattedDoubleValue ConvertAndFormatToDisplayUnit(Quantity quantity, double? value, int decimals)
        {
            var converted = quantity is null
                ? (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value : null)
                : quantity.ConvertToDisplayUnit(value);
            return new FormattedDoubleValue
            {
                Value = converted,
                FormattedValue = converted.HasValue
                    ? Math.Round(converted.Value, Math.Clamp(decimals, 0, 15), MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)
                    : Quantity.MissingDisplayValue,
            };
        }
    }

    public class FormattedDoubleValue
    {
        public double? Value { get; set; }

        public string FormattedValue { get; set; }
    }

    public class FormattedDataSample
    {
        public DateTime Time { get; set; }

        public double? Value { get; set; }

        public string DisplayValue { get; set; }

        public bool IsValid { get; set; }

        public DataSampleQuality Quality { get; set; }

        public DataSampleStatus Status { get; set; }
    }
}
