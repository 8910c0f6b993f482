// Stand-in for the platform's time series manager and data container manager (in-memory): samples are read from
// and written to the series objects themselves; there is one (default) data container.
using FendaVia.Em2s.TimeSeries.Sql;

namespace FendaVia.Em2s.TimeSeries
{
    public interface ITimeSeriesManager
    {
        Task<DataSample<T>> GetDataSampleAsync<T>(TimeSeriesBase<T> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default);

        Task<IEnumerable<DataSample<T>>> GetDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken = default);

        Task SaveDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, IReadOnlyList<DataSample<T>> samples, CancellationToken cancellationToken = default);

        Task DeleteDataSamplesAsync(TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default);
    }

    public class TimeSeriesManager : ITimeSeriesManager
    {
        public TimeSeriesManager()
        {
        }

        // The last sample at or before the query time, or null.
        public Task<DataSample<T>> GetDataSampleAsync<T>(TimeSeriesBase<T> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            ArgumentNullException.ThrowIfNull(query);
            return Task.FromResult(timeSeries.GetLastSampleAtOrBefore(query.Time, null));
        }

        public Task<IEnumerable<DataSample<T>>> GetDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            ArgumentNullException.ThrowIfNull(query);
            IEnumerable<DataSample<T>> samples = timeSeries.GetSamples(query.Start, query.End, query.IncludeRecordByStatus);
            return Task.FromResult(samples);
        }

        public Task SaveDataSamplesAsync<T>(TimeSeriesBase<T> timeSeries, IReadOnlyList<DataSample<T>> samples, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            timeSeries.SaveSamples(samples);
            return Task.CompletedTask;
        }

        public Task DeleteDataSamplesAsync(TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(criteria);
            foreach (var deletion in criteria.TimeSeries.Where(d => d?.TimeSeries != null && d.Criteria != null))
            {
                deletion.TimeSeries.DeleteDataSamples(deletion.Criteria.Start, deletion.Criteria.End);
            }
            return Task.CompletedTask;
        }
    }

    public class TimeSeriesDataContainer
    {
        public int Id { get; set; }
    }

    public interface ITimeSeriesDataContainerManager
    {
        Task<TimeSeriesDataContainer> GetDefaultAsync(CancellationToken cancellationToken = default);
    }

    public class TimeSeriesDataContainerManager : ITimeSeriesDataContainerManager
    {
        private readonly TimeSeriesDataContainer defaultContainer = new TimeSeriesDataContainer { Id = 1 };

        public TimeSeriesDataContainerManager()
        {
        }

        public Task<TimeSeriesDataContainer> GetDefaultAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(defaultContainer);
        }
    }
}
