// Stand-in for the platform's sample formatters: turn a stored sample into a value in the display unit with its text.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    public interface IFormattedDataSampleConverter
    {
        FormattedDataSample GetFormattedDataSample(ScalarTimeSeries scalarTimeSeries, DataSample<double> dataSample);
    }

    public interface IExtendedFormattedDataSampleConverter
    {
        FormattedDataSample GetFormattedDataSample(Quantity quantity, DataSample<double> sample);
    }

    public class FormattedDataSampleConverter : IFormattedDataSampleConverter, IExtendedFormattedDataSampleConverter
    {
        private const string MissingText = "---";

        public FormattedDataSample GetFormattedDataSample(ScalarTimeSeries scalarTimeSeries, DataSample<double> dataSample)
        {
            return this.GetFormattedDataSample(scalarTimeSeries?.Quantity, dataSample);
        }

        // With a quantity the value is converted to its display unit and the text carries the unit symbol ("12.5 m3/s");
        // without one the stored value is kept, with no unit. A missing sample has no value.
        public FormattedDataSample GetFormattedDataSample(Quantity quantity, DataSample<double> sample)
        {
            if (sample == null)
            {
                return new FormattedDataSample { Value = null, DisplayValue = MissingText, IsValid = false, Quality = DataSampleQuality.Unknown };
            }

            double? value = sample.IsMissing || !double.IsFinite(sample.Value) ? null : sample.Value;
            string text;
            if (quantity != null)
            {
                FormattedDoubleValue formatted = quantity.ConvertAndFormatToDisplayUnit(value);
                value = formatted?.Value;
                text = formatted?.FormattedValue;
            }
            else
            {
                text = ClientFormattedDoubleValue.FormatNumber(value);
            }

            string symbol = quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? quantity?.Unit?.Symbol;
            if (!value.HasValue)
            {
                text = MissingText;
            }
            else if (!string.IsNullOrEmpty(symbol))
            {
                text = text + " " + symbol;
            }

            return new FormattedDataSample
            {
                Time = sample.Time,
                Value = value,
                DisplayValue = text,
                IsValid = sample.IsValid && value.HasValue,
                Quality = DataSampleQuality.Unknown,
                Status = sample.Status
            };
        }
    }
}
