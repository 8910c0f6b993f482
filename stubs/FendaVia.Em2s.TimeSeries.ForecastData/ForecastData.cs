// Stand-in for the platform's forecast data types and forecast manager (in-memory): forecasts are kept on the
// series (TimeSeriesBase<T>.Forecasts), one per issue time.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.TimeSeries.ForecastData
{
    public class Forecast
    {
        // The issue time of the forecast.
        public DateTime Time { get; set; }
    }

    public class ForecastDataSamples<T>
    {
        public Forecast Forecast { get; set; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; set; }
    }

    public enum ForecastDeletionTimeQueryType
    {
        InferiorOrEqualToDeletionTime
    }

    public class ForecastDeletionCriteria
    {
        public DateTime DeletionTime { get; set; }

        public ForecastDeletionTimeQueryType DeletionTimeQueryType { get; set; }
    }

    // The forecasts issued From <= time <= To.
    public class ForecastIntervalQuery
    {
        public ForecastIntervalQuery(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }

        internal DateTime From { get; }

        internal DateTime To { get; }
    }

    // The samples of the forecast issued at ForecastTime, within the interval of Query.
    public class TimeSeriesForecastDataIntervalQuery
    {
        public TimeSeriesForecastDataIntervalQuery(DateTime forecastTime, IntervalTimeSeriesQuery query)
        {
            ForecastTime = forecastTime;
            Query = query;
        }

        internal DateTime ForecastTime { get; }

        internal IntervalTimeSeriesQuery Query { get; }
    }

    public interface ITimeSeriesForecastDataManager
    {
        Task<IReadOnlyList<Forecast>> GetForecastsAsync<T>(TimeSeriesBase<T> timeSeries, ForecastIntervalQuery query, CancellationToken cancellationToken = default);

        Task<ForecastDataSamples<T>> GetDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, TimeSeriesForecastDataIntervalQuery query, CancellationToken cancellationToken = default);

        Task SaveDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, ForecastDataSamples<T> samples, CancellationToken cancellationToken = default);
    }

    public class TimeSeriesForecastDataManager : ITimeSeriesForecastDataManager
    {
        public TimeSeriesForecastDataManager()
        {
        }

        public Task<IReadOnlyList<Forecast>> GetForecastsAsync<T>(TimeSeriesBase<T> timeSeries, ForecastIntervalQuery query, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            ArgumentNullException.ThrowIfNull(query);
            return Task.FromResult(timeSeries.GetForecasts(query.From, query.To));
        }

        public Task<ForecastDataSamples<T>> GetDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, TimeSeriesForecastDataIntervalQuery query, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            ArgumentNullException.ThrowIfNull(query);
            return Task.FromResult(timeSeries.GetForecastSamples(query.ForecastTime, query.Query.Start, query.Query.End));
        }

        public Task SaveDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, ForecastDataSamples<T> samples, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            timeSeries.SaveForecast(samples);
            return Task.CompletedTask;
        }
    }
}
