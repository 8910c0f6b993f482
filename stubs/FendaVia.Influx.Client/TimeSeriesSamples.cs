// Stand-in helper of the client data layer: reads the samples kept on the in-memory series (TimeSeriesBase<T>.Samples).
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    internal static class TimeSeriesSamples
    {
        // Stored samples with start <= Time <= end, in time order.
        public static List<DataSample<T>> Between<T>(TimeSeriesBase<T> timeSeries, DateTime start, DateTime end)
        {
            return timeSeries == null ? new List<DataSample<T>>() : timeSeries.GetSamples(start, end, false);
        }

        // The last stored sample at or before the time; with filterWithArrivalTime, samples that arrived after it are ignored.
        public static DataSample<T> LastAtOrBefore<T>(TimeSeriesBase<T> timeSeries, DateTime time, bool filterWithArrivalTime)
        {
            return timeSeries?.GetLastSampleAtOrBefore(time, filterWithArrivalTime ? time : null);
        }

        // Samples of the kind a data source asks for: observed (stored) samples, the best samples, or the last forecast.
        public static List<DataSample<double>> Read(ScalarTimeSeries timeSeries, DateTime start, DateTime end, DataSamplesTypes type)
        {
            switch (type)
            {
                case DataSamplesTypes.Best:
                    return timeSeries.GetBestDataSamples(start, end).ToList();
                case DataSamplesTypes.LastForecast:
                    var lastForecast = timeSeries.GetLatestForecast(null);
                    return lastForecast?.DataSamples == null
                        ? new List<DataSample<double>>()
                        : lastForecast.DataSamples.Where(s => s.Time >= start && s.Time <= end).OrderBy(s => s.Time).ToList();
                default:
                    return Between(timeSeries, start, end);
            }
        }

        // Public properties of an entity that hold a scalar series, directly or through an entity reference.
        public static IEnumerable<(string Name, ScalarTimeSeries TimeSeries)> GetScalarTimeSeriesProperties(object entity)
        {
            if (entity == null)
            {
                yield break;
            }

            foreach (var property in entity.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                ScalarTimeSeries timeSeries = null;
                if (typeof(ScalarTimeSeries).IsAssignableFrom(property.PropertyType))
                {
                    timeSeries = property.GetValue(entity) as ScalarTimeSeries;
                }
                else if (typeof(FendaVia.Em2s.IEntityReference).IsAssignableFrom(property.PropertyType))
                {
                    timeSeries = (property.GetValue(entity) as FendaVia.Em2s.IEntityReference)?.Instance as ScalarTimeSeries;
                }

                if (timeSeries != null)
                {
                    yield return (property.Name, timeSeries);
                }
            }
        }
    }
}
