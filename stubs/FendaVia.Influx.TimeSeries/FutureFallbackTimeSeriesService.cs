// Stand-in for the platform's "future fallback" reader (in-memory): observed samples of the series, completed by
// the latest forecast where the observed data ends.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.TimeSeries
{
    public interface IFutureFallbackTimeSeriesService
    {
        Task<DataSample<double>> GetDataSampleAsync(ScalarTimeSeries scalarTimeSeries, DateTime time, bool filterWithArrivalTime, CancellationToken ct);

        Task<DataSample<double>[]> GetDataSamplesAsync(ScalarTimeSeries scalarTimeSeries, DateTime queryTime, DateTime start, DateTime end, DataSamplesTypes type, DateTime? snapshotTime, CancellationToken ct);
    }

    public class FutureFallbackTimeSeriesService : IFutureFallbackTimeSeriesService
    {
        public FutureFallbackTimeSeriesService()
        {
        }

        // The last observed sample at or before the time (with filterWithArrivalTime: among those that had arrived by
        // then); when the latest forecast issued by then has a later sample at or before the time, that one. A
        // missing sample at the time when there is neither.
        public Task<DataSample<double>> GetDataSampleAsync(ScalarTimeSeries scalarTimeSeries, DateTime time, bool filterWithArrivalTime, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(scalarTimeSeries);
            var utcTime = TimeSeriesBase.ToUtc(time);
            var observed = scalarTimeSeries.GetLastSampleAtOrBefore(utcTime, filterWithArrivalTime ? utcTime : null);
            var forecast = scalarTimeSeries.GetLatestForecast(utcTime);
            var forecastSample = forecast?.DataSamples
                .Where(s => s.Time <= utcTime && (observed == null || s.Time > observed.Time))
                .LastOrDefault();
            var sample = forecastSample ?? observed ?? InfluxDataSampleHelper.Missing(utcTime);
            return Task.FromResult(sample);
        }

        // Observed/Enumerating: the observed samples in [start, end]. Best: observed samples up to queryTime, then the
        // latest forecast issued by queryTime. LastForecast: the samples of that forecast in [start, end]. With a
        // snapshot time, only samples that had arrived by then.
        public Task<DataSample<double>[]> GetDataSamplesAsync(ScalarTimeSeries scalarTimeSeries, DateTime queryTime, DateTime start, DateTime end, DataSamplesTypes type, DateTime? snapshotTime, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(scalarTimeSeries);
            IEnumerable<DataSample<double>> samples;
            switch (type)
            {
                case DataSamplesTypes.Best:
                    samples = scalarTimeSeries.GetBestSamples(start, end, queryTime);
                    break;
                case DataSamplesTypes.LastForecast:
                    var forecast = scalarTimeSeries.GetLatestForecast(queryTime);
                    var utcStart = TimeSeriesBase.ToUtc(start);
                    var utcEnd = TimeSeriesBase.ToUtc(end);
                    samples = forecast?.DataSamples.Where(s => s.Time >= utcStart && s.Time <= utcEnd) ?? Enumerable.Empty<DataSample<double>>();
                    break;
                default:
                    samples = scalarTimeSeries.GetSamples(start, end, false);
                    break;
            }
            if (snapshotTime.HasValue)
            {
                var snapshot = TimeSeriesBase.ToUtc(snapshotTime.Value);
                samples = samples.Where(s => s.UpdatedTime <= snapshot);
            }
            return Task.FromResult(samples.OrderBy(s => s.Time).ToArray());
        }
    }
}
