// Stand-in for the platform's time series queries and small helpers (instant and interval queries, series with
// samples, 2D values, time truncation, full names).
namespace FendaVia.Em2s.TimeSeries
{
    // The last sample at or before Time.
    public class InstantTimeSeriesQuery
    {
        public InstantTimeSeriesQuery(DateTime time)
        {
            Time = time;
        }

        internal DateTime Time { get; }
    }

    // The samples with Start <= Time <= End.
    public class IntervalTimeSeriesQuery
    {
        public IntervalTimeSeriesQuery(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public bool IncludeRecordByStatus { get; set; }

        internal DateTime Start { get; }

        internal DateTime End { get; }
    }

    public class TimeSeriesDataSamples<T>
    {
        public TimeSeriesDataSamples(TimeSeriesBase timeSeries, IEnumerable<DataSample<T>> dataSamples)
        {
            TimeSeries = timeSeries;
            DataSamples = dataSamples;
        }

        public TimeSeriesBase TimeSeries { get; }

        public IEnumerable<DataSample<T>> DataSamples { get; }
    }

    public class Vector2D
    {
        public Vector2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public static class DateTimeExtensions
    {
        public static DateTime TruncateMillisecond(this DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }
    }

    public static class TimeSeriesNamingExtensions
    {
        // The names of the series' parents and of the series, from the root down, joined with " / ".
        public static string GetInfluxFullName(this TimeSeriesBase timeSeriesBase)
        {
            var names = new List<string>();
            IEntityBase entity = timeSeriesBase;
            while (entity != null && names.Count < 64)
            {
                if (!string.IsNullOrEmpty(entity.Name))
                {
                    names.Insert(0, entity.Name);
                }
                entity = entity.Parent;
            }
            return string.Join(" / ", names);
        }
    }
}
