using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Builds the parts of a form parameter answer: impacted series, current-parameter flag and
    /// limits.
    /// </summary>
    internal static class DataEditTimeSeriesManagerHelper
    {
        /// <summary>
        /// The impacted series and the value (storage unit, also formatted in display unit) it
        /// must have at the query time for the parameter to be the current one.
        /// </summary>
        public static FormImpactedSeriesResponse CreateImpactedSeriesResponse(TimeContext timeContext, ScalarTimeSeries impacted, double valueToUse)
        {
            return new FormImpactedSeriesResponse
            {
                Id = impacted.Id,
                Name = impacted.Name,
                Time = timeContext.QueryTime,
                Value = valueToUse,
                DisplayValue = impacted.Quantity?.ConvertAndFormatToDisplayUnit(valueToUse)?.FormattedValue
            };
        }

        /// <summary>
        /// True when the impacted series holds exactly the value to use; false when it holds
        /// another value or none.
        /// </summary>
        public static bool? IsTimeSeriesCurrentParameter(DataSample<double> sample, double valueToUse)
        {
            if (sample == null || !sample.IsValidAndNotMissing())
            {
                return false;
            }

            return sample.Value.Equals(valueToUse);
        }

        /// <summary>
        /// The item's limits (storage unit) converted to the display unit of the series.
        /// </summary>
        public static (double? Min, double? Max) GetScaledMinAndMax(DataEditFormItem item, TimeSeriesBase timeSeries)
        {
            return (ToDisplayUnit(timeSeries.Quantity, item.Min), ToDisplayUnit(timeSeries.Quantity, item.Max));
        }

        private static double? ToDisplayUnit(Quantity quantity, double? value)
        {
            var displayUnit = quantity?.DisplayConfiguration?.DisplayUnit;
            if (value is null || displayUnit == null || quantity.Unit == null || displayUnit == quantity.Unit)
            {
                return value;
            }

            return quantity.Unit.ConvertTo(value.Value, displayUnit);
        }
    }
}
