// Stand-in for the platform's data administration service: recomputation is asked of the compute
// dispatcher; the spatial export writes the entity's series samples of the period to a file.
using System.Reflection;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.DataServices
{
    public interface IDataAdminService
    {
        void RecomputeSourcedTimeSeries(DateTime start, DateTime end);

        void ExportSpatialData(Guid instanceId, DateTime start, DateTime end, string fileName);
    }

    public class DataAdminService : IDataAdminService
    {
        private readonly IExecutionEntityStore executionEntityStore;
        private readonly IComputeDispatcherFactory computeDispatcherFactory;

        public DataAdminService(IExecutionEntityStore executionEntityStore, IComputeDispatcherFactory computeDispatcherFactory)
        {
            this.executionEntityStore = executionEntityStore;
            this.computeDispatcherFactory = computeDispatcherFactory;
        }

        // The stand-in model does not say which series are computed from sources, so every series of
        // the store is given to the compute dispatcher over the period.
        public void RecomputeSourcedTimeSeries(DateTime start, DateTime end)
        {
            CheckPeriod(start, end);
            using (var dispatcher = computeDispatcherFactory.Create("Recompute sourced time series", true))
            {
                foreach (var timeSeries in executionEntityStore.Entities.OfType<TimeSeriesBase>().ToList())
                {
                    dispatcher.AppendObservedCompute(start, end, timeSeries);
                }

                dispatcher.Flush();
            }
        }

        // Writes a JSON document (not NetCDF, whose writer is the platform's) with the samples in
        // [start, end] of the entity's series: the entity itself when it is a series, the series its
        // properties hold and the series whose parent it is.
        public void ExportSpatialData(Guid instanceId, DateTime start, DateTime end, string fileName)
        {
            CheckPeriod(start, end);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("The export file name is required.", nameof(fileName));
            }

            var entity = executionEntityStore.GetEntityIfExists(instanceId)
                ?? throw new ArgumentException($"No entity has the id {instanceId}.", nameof(instanceId));

            var series = new List<TimeSeriesBase>();
            if (entity is TimeSeriesBase self)
            {
                series.Add(self);
            }

            series.AddRange(entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && typeof(TimeSeriesBase).IsAssignableFrom(p.PropertyType))
                .Select(p => p.GetValue(entity) as TimeSeriesBase)
                .Where(t => t != null));
            series.AddRange(executionEntityStore.Entities.OfType<TimeSeriesBase>().Where(t => t.Parent?.Id == instanceId));

            var document = new JObject
            {
                ["entityId"] = entity.Id,
                ["entityName"] = entity.Name,
                ["start"] = start,
                ["end"] = end,
                ["timeSeries"] = new JArray(series.Distinct().Select(t => new JObject
                {
                    ["id"] = t.Id,
                    ["name"] = t.Name,
                    ["samples"] = new JArray(GetSamples(t, start, end))
                }))
            };

            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(directory);
            File.WriteAllText(fileName, document.ToString(Formatting.Indented));
        }

        private static void CheckPeriod(DateTime start, DateTime end)
        {
            if (end < start)
            {
                throw new ArgumentException($"The end {end:o} is before the start {start:o}.", nameof(end));
            }
        }

        private static IEnumerable<JObject> GetSamples(TimeSeriesBase timeSeries, DateTime start, DateTime end)
        {
            for (var type = timeSeries.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(TimeSeriesBase<>))
                {
                    var method = typeof(DataAdminService)
                        .GetMethod(nameof(GetTypedSamples), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(type.GetGenericArguments());
                    return (IEnumerable<JObject>)method.Invoke(null, new object[] { timeSeries, start, end });
                }
            }

            return Enumerable.Empty<JObject>();
        }

        private static IEnumerable<JObject> GetTypedSamples<T>(TimeSeriesBase<T> timeSeries, DateTime start, DateTime end)
        {
            return (timeSeries.Samples ?? new List<DataSample<T>>())
                .Where(s => s != null && s.Time >= start && s.Time <= end)
                .OrderBy(s => s.Time)
                .Select(s => new JObject
                {
                    ["time"] = s.Time,
                    ["value"] = s.Value == null ? JValue.CreateNull() : JToken.FromObject(s.Value),
                    ["isValid"] = s.IsValid,
                    ["isMissing"] = s.IsMissing
                })
                .ToList();
        }
    }
}
