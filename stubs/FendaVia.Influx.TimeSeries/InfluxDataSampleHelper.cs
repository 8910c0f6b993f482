// Stand-in for the platform's scalar sample helpers and single-value aggregators (plain in-memory arithmetic over
// samples: raw creation, aggregation per step, gap filling, scale and offset).
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.TimeSeries
{
    public static class InfluxDataSampleHelper
    {
        // The quality is not kept: Unknown is the only quality there is.
        public static DataSample<double> CreateRaw(DateTime time, double value, bool isValid, DataSampleQuality dataSampleQuality)
        {
            return new DataSampleBuilder<double>(time, value).WithValidity(isValid).Build();
        }

        // One sample per step from start (included) to end (excluded), at the step's start time, computed from the
        // valid samples of the step; a step with none gives a missing sample. None keeps the samples as they are.
        public static IEnumerable<DataSample<double>> AggregateDataSamples(DateTime start, DateTime end, TimeSpan step, AggregationFunction function, IEnumerable<DataSample<double>> samples)
        {
            var source = (samples ?? Enumerable.Empty<DataSample<double>>()).Where(s => s != null).OrderBy(s => s.Time).ToList();
            if (function == AggregationFunction.None || step <= TimeSpan.Zero)
            {
                return source.Where(s => s.Time >= start && s.Time <= end).ToList();
            }

            var result = new List<DataSample<double>>();
            for (var stepStart = start; stepStart < end; stepStart = stepStart.Add(step))
            {
                var stepEnd = stepStart.Add(step);
                var inStep = source.Where(s => s.Time >= stepStart && s.Time < stepEnd && s.IsValidAndNotMissing()).ToList();
                result.Add(inStep.Count == 0 ? Missing(stepStart) : Aggregate(stepStart, function, inStep));
            }
            return result;
        }

        // Missing samples become valid samples of the given value at the same time.
        public static IEnumerable<DataSample<double>> ReplaceMissing(IEnumerable<DataSample<double>> samples, double value)
        {
            return (samples ?? Enumerable.Empty<DataSample<double>>())
                .Select(s => s.IsMissing ? new DataSampleBuilder<double>(s).WithValue(value).WithValidity(true).Build() : s)
                .ToList();
        }

        // value * scale + offset for each sample that is not missing; missing samples are kept as they are.
        public static DataSample<double>[] ApplyDataScale(double scale, double offset, IEnumerable<DataSample<double>> dataSamples)
        {
            return (dataSamples ?? Enumerable.Empty<DataSample<double>>())
                .Select(s => s == null || s.IsMissing ? s : new DataSampleBuilder<double>(s).WithValue(s.Value * scale + offset).Build())
                .ToArray();
        }

        internal static DataSample<double> Aggregate(DateTime time, AggregationFunction function, IReadOnlyList<DataSample<double>> samples)
        {
            double value;
            switch (function)
            {
                case AggregationFunction.Sum:
                    value = samples.Sum(s => s.Value);
                    break;
                case AggregationFunction.Min:
                    value = samples.Min(s => s.Value);
                    break;
                case AggregationFunction.Max:
                    value = samples.Max(s => s.Value);
                    break;
                case AggregationFunction.Average:
                    value = samples.Average(s => s.Value);
                    break;
                default:
                    value = samples[samples.Count - 1].Value;
                    break;
            }
            return new DataSampleBuilder<double>(time, value).Build();
        }

        internal static DataSample<double> Missing(DateTime time)
        {
            return new DataSample<double> { Time = time, UpdatedTime = DateTime.UtcNow, IsValid = false, IsMissing = true, Status = DataSampleStatus.Raw };
        }
    }

    public interface ISingleDataSampleResultAggregator
    {
        DataSample<double> AggregateDataSamples(DataSample<double>[] dataSamples, DateTime start, DateTime end);
    }

    // One sample at end computed from the valid samples with start <= Time <= end (missing when there are none).
    public class SingleDataSampleResultAggregator : ISingleDataSampleResultAggregator
    {
        private readonly AggregationFunction aggregationFunction;

        public SingleDataSampleResultAggregator(AggregationFunction aggregationFunction)
        {
            this.aggregationFunction = aggregationFunction;
        }

        public DataSample<double> AggregateDataSamples(DataSample<double>[] dataSamples, DateTime start, DateTime end)
        {
            var inWindow = (dataSamples ?? Array.Empty<DataSample<double>>())
                .Where(s => s != null && s.Time >= start && s.Time <= end && s.IsValidAndNotMissing())
                .OrderBy(s => s.Time)
                .ToList();
            return inWindow.Count == 0 ? InfluxDataSampleHelper.Missing(end) : InfluxDataSampleHelper.Aggregate(end, aggregationFunction, inWindow);
        }
    }

    // The last sample at or before end (missing when there is none).
    public class SingleDataSampleResultNoneAggregator : ISingleDataSampleResultAggregator
    {
        public DataSample<double> AggregateDataSamples(DataSample<double>[] dataSamples, DateTime start, DateTime end)
        {
            return (dataSamples ?? Array.Empty<DataSample<double>>())
                .Where(s => s != null && s.Time <= end)
                .OrderBy(s => s.Time)
                .LastOrDefault() ?? InfluxDataSampleHelper.Missing(end);
        }
    }
}
