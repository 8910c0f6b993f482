// Stand-in for the platform's scalar and table-pattern time series (in-memory): reads, saves and the lock
// time work on the samples and forecasts kept on the series (TimeSeriesBase<T>).
namespace FendaVia.Em2s.TimeSeries
{
    public class ScalarTimeSeries : TimeSeriesBase<double>
    {
        private Guid? quantityId;

        // The id of the quantity; the quantity's own id when none was set.
        public Guid? QuantityId
        {
            get => quantityId ?? Quantity?.Id;
            set => quantityId = value;
        }

        public Task<IEnumerable<DataSample<double>>> GetDataSamplesAsync(IntervalTimeSeriesQuery query)
        {
            return Task.FromResult(GetDataSamples(query));
        }

        public Task SaveDataSamplesAsync(IEnumerable<DataSample<double>> samples)
        {
            SaveSamples(samples);
            return Task.CompletedTask;
        }

        public Task LockDataSamplesAsync(DateTime lockTime)
        {
            LockTime = lockTime;
            return Task.CompletedTask;
        }

        public Task UnlockDataSamplesAsync()
        {
            LockTime = null;
            return Task.CompletedTask;
        }

        // One store serves every data container, so the lock time is the series' own.
        public Task<DateTime?> GetLockTimeAsync(TimeSeriesDataContainer container)
        {
            return Task.FromResult(LockTime);
        }

        public IEnumerable<DataSample<double>> GetDataSamples(IntervalTimeSeriesQuery intervalTimeSeriesQuery)
        {
            return GetSamples(intervalTimeSeriesQuery.Start, intervalTimeSeriesQuery.End, intervalTimeSeriesQuery.IncludeRecordByStatus);
        }

        public DataSample<double>[] GetDataSamples(DateTime start, DateTime end)
        {
            return GetSamples(start, end, false).ToArray();
        }

        public DataSample<double>[] GetBestDataSamples(DateTime start, DateTime end)
        {
            return GetBestSamples(start, end, null).ToArray();
        }

        public IEnumerable<DataSample<double>> GetValidDataSamples(DateTime start, DateTime end)
        {
            return GetSamples(start, end, false).Where(s => s.IsValidAndNotMissing()).ToList();
        }
    }

    public class ScalarTablePatternTimeSeries : TimeSeriesBase<TableField>
    {
    }

    public class TableField
    {
        public IReadOnlyList<TableRow> Rows { get; set; }
    }

    public class TableRow
    {
        // The row's cells in column order (null: empty cell).
        public double?[] Values { get; set; }

        public double? GetDouble(int index)
        {
            if (Values == null || index < 0 || index >= Values.Length)
            {
                return null;
            }
            return Values[index];
        }
    }
}
