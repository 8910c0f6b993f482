// Stand-in for the platform's time series operations service (in-memory): saving one value stores a raw sample on
// the series.
using FendaVia.Em2s.TimeSeries;

namespace Lordetro.Em2s.Application.TimeSeries
{
    public class SaveDoubleSampleQuery
    {
        public DateTime Time { get; set; }

        public ScalarTimeSeries TimeSeries { get; set; }

        public double Value { get; set; }
    }

    public interface ITimeSeriesOperationsService
    {
        Task SaveSampleAsync(SaveDoubleSampleQuery saveDoubleSampleQuery);
    }

    public class TimeSeriesOperationsService : ITimeSeriesOperationsService
    {
        public TimeSeriesOperationsService()
        {
        }

        // Inserts, or replaces, a valid raw sample of the value at the time.
        public Task SaveSampleAsync(SaveDoubleSampleQuery saveDoubleSampleQuery)
        {
            ArgumentNullException.ThrowIfNull(saveDoubleSampleQuery);
            if (saveDoubleSampleQuery.TimeSeries == null)
            {
                throw new InvalidOperationException("The time series to save to is not defined.");
            }
            saveDoubleSampleQuery.TimeSeries.SaveDataSamples(new[] { DataSampleHelper.CreateRaw(saveDoubleSampleQuery.Time, saveDoubleSampleQuery.Value) });
            return Task.CompletedTask;
        }
    }
}
