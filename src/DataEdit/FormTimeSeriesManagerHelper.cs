using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Joins observed and forecast samples for reading a form, and splits the values of a saved
    /// form back into observed samples (up to the query time) and one forecast issued at the
    /// query time (after it). Form values are in display unit and are saved in storage unit.
    /// </summary>
    internal static class FormTimeSeriesManagerHelper
    {
        /// <summary>
        /// Observed samples up to the time of reference, then the forecast samples after it, by
        /// time. A null forecast adds nothing.
        /// </summary>
        public static IReadOnlyList<DataSample<T>> AggregateDataSamplesFromObservedAndForecastDataSamples<T>(IReadOnlyList<DataSample<T>> observed, ForecastDataSamples<T> forecast, DateTime timeOfReference)
        {
            var observedSamples = observed.Where(sample => sample.Time <= timeOfReference);
            var forecastSamples = forecast?.DataSamples?.Where(sample => sample.Time > timeOfReference) ?? Enumerable.Empty<DataSample<T>>();

            return observedSamples.Concat(forecastSamples)
                .OrderBy(sample => sample.Time)
                .ToList();
        }

        /// <summary>
        /// Scalar values without a value are left out. With an item, a value outside the item's
        /// limits for this series is saved as invalid.
        /// </summary>
        public static TimeSeriesObservedAndForecastDataSamples<double> CreateDoubleTimeSeriesObservedAndForecastDataSamples(ScalarTimeSeries scalarTimeSeries, IEnumerable<FormDataResponse> data, FormItemsTimeContextRequest ctx, DataEditFormItem item, CancellationToken ct = default)
        {
            var (min, max) = item != null ? DataEditTimeSeriesManagerHelper.GetScaledMinAndMax(item, scalarTimeSeries) : (null, null);

            var samples = new List<DataSample<double>>();
            foreach (var formData in (data ?? Enumerable.Empty<FormDataResponse>()).OfType<FormDoubleDataSampleResponse>())
            {
                ct.ThrowIfCancellationRequested();
                if (formData.Value is not double value)
                {
                    continue;
                }

                var isValid = (min is null || value >= min) && (max is null || value <= max);
                samples.Add(CreateUserDataSample(formData.Time, ToStorageUnit(scalarTimeSeries.Quantity, value), isValid));
            }

            return Split(scalarTimeSeries, samples, ctx.TimeContext.QueryTime);
        }

        /// <summary>
        /// Each table value becomes a table of (time span, value) rows.
        /// </summary>
        public static TimeSeriesObservedAndForecastDataSamples<TableField> CreateTableValueTimeSeriesObservedAndForecastDataSamples(ScalarTablePatternTimeSeries scalarTablePatternTimeSeries, IEnumerable<FormDataResponse> data, FormItemsTimeContextRequest ctx, CancellationToken ct = default)
        {
            var samples = new List<DataSample<TableField>>();
            foreach (var formData in (data ?? Enumerable.Empty<FormDataResponse>()).OfType<FormTableTimeSeriesResponse>())
            {
                ct.ThrowIfCancellationRequested();
                var table = new TableField
                {
                    Rows = (formData.TabValues ?? Array.Empty<FormTableDataSampleResponse>())
                        .Select(row => new TableRow { Values = new double?[] { row.TimeSpan, ToStorageUnit(scalarTablePatternTimeSeries.Quantity, row.Value) } })
                        .ToList()
                };

                samples.Add(CreateUserDataSample(formData.Time, table, true));
            }

            return Split(scalarTablePatternTimeSeries, samples, ctx.TimeContext.QueryTime);
        }

        private static DataSample<T> CreateUserDataSample<T>(DateTime time, T value, bool isValid)
        {
            return new DataSampleBuilder<T>(time.TruncateMillisecond(), value)
                .WithValidity(isValid)
                .WithStatus(DataSampleStatus.User)
                .Build();
        }

        private static double ToStorageUnit(Quantity quantity, double displayValue)
        {
            var displayUnit = quantity?.DisplayConfiguration?.DisplayUnit;
            if (displayUnit == null || quantity.Unit == null || displayUnit == quantity.Unit)
            {
                return displayValue;
            }

            return displayUnit.ConvertTo(displayValue, quantity.Unit);
        }

        private static TimeSeriesObservedAndForecastDataSamples<T> Split<T>(TimeSeriesBase<T> timeSeries, IEnumerable<DataSample<T>> samples, DateTime queryTime)
        {
            var ordered = samples.OrderBy(sample => sample.Time).ToList();
            var forecastSamples = ordered.Where(sample => sample.Time > queryTime).ToList();

            return new TimeSeriesObservedAndForecastDataSamples<T>
            {
                TimeSeries = timeSeries,
                ObservedDataSamples = ordered.Where(sample => sample.Time <= queryTime).ToList(),
                ForecastDataSamples = forecastSamples.Count == 0
                    ? null
                    : new ForecastDataSamples<T>
                    {
                        Forecast = new Forecast { Time = queryTime },
                        DataSamples = forecastSamples
                    }
            };
        }
    }
}
