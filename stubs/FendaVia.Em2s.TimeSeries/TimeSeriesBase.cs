// Stand-in for the platform's time series entity base (in-memory): the observed samples and the forecasts are
// kept on the series object itself and every time series manager reads and writes them there.
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Em2s.TimeSeries
{
    public interface ITimeSeries
    {
    }

    public abstract class TimeSeriesBase : Entity, ITimeSeries
    {
        public Quantity Quantity { get; set; }

        // Samples before this time may not be changed (null: the series is not locked).
        public DateTime? LockTime { get; set; }

        // Removes the observed samples with start <= Time <= end (a series with no samples has nothing to remove).
        internal virtual void DeleteDataSamples(DateTime start, DateTime end)
        {
        }

        // Removes the forecasts that the criteria select.
        internal virtual void DeleteForecasts(ForecastDeletionCriteria criteria)
        {
        }

        internal static DateTime ToUtc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                return time.ToUniversalTime();
            }
            return time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time;
        }
    }

    public class TimeSeries : TimeSeriesBase
    {
    }

    public abstract class TimeSeriesBase<T> : TimeSeriesBase
    {
        private readonly object sync = new object();

        // Observed samples, one per time, sorted by Time.
        public List<DataSample<T>> Samples { get; set; } = new List<DataSample<T>>();

        // Forecasts, one per issue time, sorted by Forecast.Time; their samples are sorted by Time.
        public List<ForecastDataSamples<T>> Forecasts { get; set; } = new List<ForecastDataSamples<T>>();

        public void SaveDataSamples(DataSample<T>[] samples)
        {
            SaveSamples(samples);
        }

        // Saves each sample as the record of its status at its time: a record of the same status is replaced,
        // the records of other statuses are kept, and the sample then shows its highest-ranked record.
        internal void SaveSamples(IEnumerable<DataSample<T>> samples)
        {
            if (samples == null)
            {
                return;
            }
            lock (sync)
            {
                foreach (var sample in samples.ToList())
                {
                    Upsert(sample, false);
                }
            }
        }

        internal List<DataSample<T>> GetSamples(DateTime start, DateTime end, bool includeRecords)
        {
            start = ToUtc(start);
            end = ToUtc(end);
            lock (sync)
            {
                return EnsureSamples().Where(s => s.Time >= start && s.Time <= end).Select(s => s.Copy(includeRecords)).ToList();
            }
        }

        // The last sample at or before the time; with arrivedBefore, samples that arrived later are skipped.
        internal DataSample<T> GetLastSampleAtOrBefore(DateTime time, DateTime? arrivedBefore)
        {
            time = ToUtc(time);
            lock (sync)
            {
                var samples = EnsureSamples();
                for (var i = samples.Count - 1; i >= 0; i--)
                {
                    var sample = samples[i];
                    if (sample.Time > time)
                    {
                        continue;
                    }
                    if (arrivedBefore.HasValue && sample.UpdatedTime > arrivedBefore.Value)
                    {
                        continue;
                    }
                    return sample.Copy(true);
                }
                return null;
            }
        }

        internal override void DeleteDataSamples(DateTime start, DateTime end)
        {
            start = ToUtc(start);
            end = ToUtc(end);
            lock (sync)
            {
                EnsureSamples().RemoveAll(s => s.Time >= start && s.Time <= end);
            }
        }

        // Observed samples in [start, end] (up to queryTime when given), followed by the samples of the latest
        // forecast (issued at or before queryTime when given) that come after the last observed sample.
        internal List<DataSample<T>> GetBestSamples(DateTime start, DateTime end, DateTime? queryTime)
        {
            start = ToUtc(start);
            end = ToUtc(end);
            lock (sync)
            {
                var observedLimit = queryTime.HasValue ? ToUtc(queryTime.Value) : DateTime.MaxValue;
                var observed = EnsureSamples().Where(s => s.Time <= observedLimit).ToList();
                var result = observed.Where(s => s.Time >= start && s.Time <= end).Select(s => s.Copy(false)).ToList();
                var lastObservedTime = observed.Count > 0 ? observed[observed.Count - 1].Time : DateTime.MinValue;
                var forecast = FindLatestForecast(queryTime);
                if (forecast != null)
                {
                    result.AddRange(forecast.DataSamples
                        .Where(s => s.Time > lastObservedTime && s.Time >= start && s.Time <= end)
                        .Select(s => s.Copy(false)));
                }
                return result;
            }
        }

        internal IReadOnlyList<Forecast> GetForecasts(DateTime from, DateTime to)
        {
            from = ToUtc(from);
            to = ToUtc(to);
            lock (sync)
            {
                return EnsureForecasts()
                    .Where(f => f.Forecast.Time >= from && f.Forecast.Time <= to)
                    .Select(f => new Forecast { Time = f.Forecast.Time })
                    .ToList();
            }
        }

        // The samples in [start, end] of the forecast issued at forecastTime (an empty set when there is none).
        internal ForecastDataSamples<T> GetForecastSamples(DateTime forecastTime, DateTime start, DateTime end)
        {
            forecastTime = ToUtc(forecastTime);
            start = ToUtc(start);
            end = ToUtc(end);
            lock (sync)
            {
                var forecast = EnsureForecasts().FirstOrDefault(f => f.Forecast.Time == forecastTime);
                var samples = forecast == null
                    ? new List<DataSample<T>>()
                    : forecast.DataSamples.Where(s => s.Time >= start && s.Time <= end).Select(s => s.Copy(false)).ToList();
                return new ForecastDataSamples<T> { Forecast = new Forecast { Time = forecastTime }, DataSamples = samples };
            }
        }

        // A copy of the latest forecast issued at or before the time (any forecast when no time is given), or null.
        internal ForecastDataSamples<T> GetLatestForecast(DateTime? issuedAtOrBefore)
        {
            lock (sync)
            {
                var forecast = FindLatestForecast(issuedAtOrBefore);
                if (forecast == null)
                {
                    return null;
                }
                return new ForecastDataSamples<T>
                {
                    Forecast = new Forecast { Time = forecast.Forecast.Time },
                    DataSamples = forecast.DataSamples.Select(s => s.Copy(false)).ToList()
                };
            }
        }

        // Stores the forecast issued at Forecast.Time; samples at times it already holds are replaced.
        internal void SaveForecast(ForecastDataSamples<T> forecastDataSamples)
        {
            if (forecastDataSamples?.Forecast == null)
            {
                return;
            }
            lock (sync)
            {
                UpsertForecast(forecastDataSamples, false);
            }
        }

        internal override void DeleteForecasts(ForecastDeletionCriteria criteria)
        {
            if (criteria == null)
            {
                return;
            }
            var deletionTime = ToUtc(criteria.DeletionTime);
            lock (sync)
            {
                switch (criteria.DeletionTimeQueryType)
                {
                    default:
                        EnsureForecasts().RemoveAll(f => f.Forecast.Time <= deletionTime);
                        break;
                }
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Samples read from the entities file may be unsorted and may carry several statuses at one time:
            // they are stored again through the same merge as a save.
            lock (sync)
            {
                var loadedSamples = Samples ?? new List<DataSample<T>>();
                Samples = new List<DataSample<T>>();
                foreach (var sample in loadedSamples)
                {
                    Upsert(sample, true);
                }

                var loadedForecasts = Forecasts ?? new List<ForecastDataSamples<T>>();
                Forecasts = new List<ForecastDataSamples<T>>();
                foreach (var forecast in loadedForecasts.Where(f => f?.Forecast != null))
                {
                    UpsertForecast(forecast, true);
                }
            }
        }

        private void Upsert(DataSample<T> sample, bool loading)
        {
            if (sample == null)
            {
                return;
            }
            var samples = EnsureSamples();
            var time = ToUtc(sample.Time);
            var updatedTime = sample.UpdatedTime != default ? sample.UpdatedTime : (loading ? time : DateTime.UtcNow);
            var record = new DataSampleRecord<T>(time, sample.Status, sample.Value, sample.IsValid, sample.IsMissing, updatedTime);
            var index = IndexOf(samples, time);
            DataSample<T> stored;
            if (index >= 0)
            {
                stored = samples[index];
                if (stored.RecordByStatus.Count == 0)
                {
                    stored.RecordByStatus.Set(stored.ToRecord());
                }
            }
            else
            {
                stored = new DataSample<T> { Time = time };
                stored.RecordByStatus.CopyFrom(sample.RecordByStatus);
                samples.Insert(~index, stored);
            }
            stored.RecordByStatus.Set(record);
            stored.ApplyTopRecord();
        }

        private void UpsertForecast(ForecastDataSamples<T> forecastDataSamples, bool loading)
        {
            var forecasts = EnsureForecasts();
            var forecastTime = ToUtc(forecastDataSamples.Forecast.Time);
            var stored = forecasts.FirstOrDefault(f => f.Forecast.Time == forecastTime);
            List<DataSample<T>> storedSamples;
            if (stored == null)
            {
                storedSamples = new List<DataSample<T>>();
                stored = new ForecastDataSamples<T> { Forecast = new Forecast { Time = forecastTime }, DataSamples = storedSamples };
                var position = forecasts.FindIndex(f => f.Forecast.Time > forecastTime);
                forecasts.Insert(position < 0 ? forecasts.Count : position, stored);
            }
            else
            {
                storedSamples = stored.DataSamples as List<DataSample<T>> ?? stored.DataSamples.ToList();
                stored.DataSamples = storedSamples;
            }

            foreach (var sample in (forecastDataSamples.DataSamples ?? Array.Empty<DataSample<T>>()).Where(s => s != null).ToList())
            {
                var copy = sample.Copy(false);
                copy.Time = ToUtc(sample.Time);
                if (copy.UpdatedTime == default)
                {
                    copy.UpdatedTime = loading ? forecastTime : DateTime.UtcNow;
                }
                var index = IndexOf(storedSamples, copy.Time);
                if (index >= 0)
                {
                    storedSamples[index] = copy;
                }
                else
                {
                    storedSamples.Insert(~index, copy);
                }
            }
        }

        private ForecastDataSamples<T> FindLatestForecast(DateTime? issuedAtOrBefore)
        {
            var limit = issuedAtOrBefore.HasValue ? ToUtc(issuedAtOrBefore.Value) : DateTime.MaxValue;
            return EnsureForecasts().LastOrDefault(f => f.Forecast.Time <= limit);
        }

        private List<DataSample<T>> EnsureSamples()
        {
            return Samples ??= new List<DataSample<T>>();
        }

        private List<ForecastDataSamples<T>> EnsureForecasts()
        {
            return Forecasts ??= new List<ForecastDataSamples<T>>();
        }

        // Binary search by time in a list sorted by time: the index, or the complement of the insertion point.
        private static int IndexOf(List<DataSample<T>> samples, DateTime time)
        {
            var low = 0;
            var high = samples.Count - 1;
            while (low <= high)
            {
                var middle = low + (high - low) / 2;
                var comparison = samples[middle].Time.CompareTo(time);
                if (comparison == 0)
                {
                    return middle;
                }
                if (comparison < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return ~low;
        }
    }
}
