// Stand-in for the platform's indicators: named computations over an entity's time series. Indicators are
// records of the entities file, e.g. {"$type":"FendaVia.Influx.Indicators.InstantIndicator, Platform.Stubs",
// "Name":"MeanLevel","EntityType":"Station","TimeSeries":"Level","Aggregation":"Average","Quantity":"<quantity id>",
// "LocalizableTitle":"Mean level"}; a ScalarIndicator may add "Step":"01:00:00" to aggregate per step.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Utils;
using Newtonsoft.Json;

namespace FendaVia.Influx.Indicators
{
    public abstract class Indicator
    {
        [JsonProperty]
        public string Name { get; private set; }

        // Short or full name of the entity class (or of one of its base classes); none means every class.
        [JsonProperty]
        internal string EntityType { get; set; }

        // Property name of the entity's scalar time series the indicator reads.
        [JsonProperty("TimeSeries")]
        internal string TimeSeriesName { get; set; }

        [JsonProperty]
        internal AggregationFunction Aggregation { get; set; } = AggregationFunction.Average;

        internal bool AppliesTo(Type entityType)
        {
            if (string.IsNullOrEmpty(EntityType))
            {
                return true;
            }

            for (var type = entityType; type != null; type = type.BaseType)
            {
                if (type.Name == EntityType || type.FullName == EntityType)
                {
                    return true;
                }
            }

            return false;
        }

        // The entity's samples in [start, end] (inclusive) that carry a valid value.
        internal DataSample<double>[] GetSourceSamples(EntityBase entity, DateTime start, DateTime end)
        {
            var timeSeries = (entity as InfluxEntity)?.GetScalarTimeSeriesByPropertyName(TimeSeriesName);
            if (timeSeries == null)
            {
                return Array.Empty<DataSample<double>>();
            }

            return timeSeries.GetDataSamples(start, end)
                .Where(s => s != null && s.IsValidAndNotMissing())
                .OrderBy(s => s.Time)
                .ToArray();
        }

        internal static double? Aggregate(IReadOnlyList<DataSample<double>> samples, AggregationFunction function)
        {
            if (samples.Count == 0)
            {
                return null;
            }

            switch (function)
            {
                case AggregationFunction.Sum:
                    return samples.Sum(s => s.Value);
                case AggregationFunction.Min:
                    return samples.Min(s => s.Value);
                case AggregationFunction.Max:
                    return samples.Max(s => s.Value);
                case AggregationFunction.Average:
                    return samples.Average(s => s.Value);
                default:
                    return samples[samples.Count - 1].Value;
            }
        }
    }

    public class InstantIndicator : Indicator
    {
        [JsonIgnore]
        public Quantity Quantity { get; set; }

        [JsonProperty("Quantity")]
        internal Guid? QuantityId { get; set; }

        public string LocalizableTitle { get; set; }

        // One value: the indicator's aggregation of the entity's samples in the context's period; none without samples.
        public Task<IEnumerable<NamedValue>> GetDataAsync(EntityBase entityBase, IndicatorComputeContext indicatorComputeContext)
        {
            var value = Compute(entityBase, indicatorComputeContext.Start, indicatorComputeContext.End);
            IEnumerable<NamedValue> result = value.HasValue
                ? new[] { new NamedValue { Name = LocalizableTitle ?? Name, Value = value.Value } }
                : Array.Empty<NamedValue>();
            return Task.FromResult(result);
        }

        internal double? Compute(EntityBase entity, DateTime start, DateTime end)
        {
            return Aggregate(GetSourceSamples(entity, start, end), Aggregation);
        }
    }

    public class ScalarIndicator : Indicator
    {
        // Without a step the source samples are given as they are; with one, one aggregated sample per step.
        [JsonProperty]
        internal TimeSpan? Step { get; set; }

        internal IEnumerable<DataSample<double>> Compute(EntityBase entity, DateTime start, DateTime end)
        {
            var samples = GetSourceSamples(entity, start, end);
            if (!Step.HasValue || Step.Value <= TimeSpan.Zero)
            {
                return samples;
            }

            var result = new List<DataSample<double>>();
            for (var bucketStart = start; bucketStart < end; bucketStart += Step.Value)
            {
                var bucketEnd = bucketStart + Step.Value;
                var bucket = samples.Where(s => s.Time >= bucketStart && s.Time < bucketEnd).ToList();
                var value = Aggregate(bucket, Aggregation);
                if (value.HasValue)
                {
                    result.Add(new DataSample<double> { Time = bucketStart, Value = value.Value, IsValid = true });
                }
            }

            return result;
        }
    }

    public class DoubleNamedValue
    {
        internal DoubleNamedValue(string name, double? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public double? Value { get; }
    }

    public class IndicatorComputeContext
    {
        public IndicatorComputeContext(IExecutionEntityStore executionEntityStore, InstantIndicator instantIndicator, DateTime start, DateTime end)
        {
            EntityStore = executionEntityStore;
            Indicator = instantIndicator;
            Start = start;
            End = end;
        }

        internal IExecutionEntityStore EntityStore { get; }

        internal InstantIndicator Indicator { get; }

        internal DateTime Start { get; }

        internal DateTime End { get; }
    }

    public interface IIndicatorManager
    {
        InstantIndicator GetInstantIndicator(Type entityType, string name);

        Indicator GetIndicator(Type entityType, string name);

        IEnumerable<DoubleNamedValue> GetInstantIndicatorData(string name, Guid entityId, DateTime start, DateTime end);

        IEnumerable<DataSample<double>> GetScalarIndicatorData(string name, Guid entityId, DateTime start, DateTime end);
    }

    // A registry of the indicators of the entities file, keyed by (entity class, name).
    public class InMemoryIndicatorManager : IIndicatorManager
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly List<Indicator> indicators;

        public InMemoryIndicatorManager(IExecutionEntityStore entityStore)
        {
            this.entityStore = entityStore;
            indicators = DataFileRecords.Load<Indicator>();
        }

        public InstantIndicator GetInstantIndicator(Type entityType, string name)
        {
            return Find(entityType, name) as InstantIndicator;
        }

        public Indicator GetIndicator(Type entityType, string name)
        {
            return Find(entityType, name);
        }

        public IEnumerable<DoubleNamedValue> GetInstantIndicatorData(string name, Guid entityId, DateTime start, DateTime end)
        {
            var entity = entityStore.GetEntityIfExists(entityId);
            if (entity == null || Find(entity.GetType(), name) is not InstantIndicator indicator)
            {
                return Array.Empty<DoubleNamedValue>();
            }

            var value = indicator.Compute(entity, start, end);
            return value.HasValue
                ? new[] { new DoubleNamedValue(indicator.LocalizableTitle ?? indicator.Name, value) }
                : Array.Empty<DoubleNamedValue>();
        }

        public IEnumerable<DataSample<double>> GetScalarIndicatorData(string name, Guid entityId, DateTime start, DateTime end)
        {
            var entity = entityStore.GetEntityIfExists(entityId);
            if (entity == null || Find(entity.GetType(), name) is not ScalarIndicator indicator)
            {
                return Array.Empty<DataSample<double>>();
            }

            return indicator.Compute(entity, start, end).ToList();
        }

        private Indicator Find(Type entityType, string name)
        {
            var indicator = indicators.FirstOrDefault(i => i.Name == name && entityType != null && i.AppliesTo(entityType));
            if (indicator is InstantIndicator instant && instant.Quantity == null && instant.QuantityId.HasValue)
            {
                instant.Quantity = entityStore.GetEntityIfExists(instant.QuantityId.Value) as Quantity;
            }

            return indicator;
        }
    }
}
