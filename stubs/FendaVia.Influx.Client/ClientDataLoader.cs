// Stand-in for the platform's client data loader: reads a scalar series' stored samples for the browser, aggregated on request.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    public static class ClientDataLoader
    {
        public static ClientDataSampleStatus ConvertClientDataSampleStatus(DataSampleStatus status)
        {
            switch (status)
            {
                case DataSampleStatus.Reconstructed:
                    return ClientDataSampleStatus.Reconstructed;
                case DataSampleStatus.Estimated:
                    return ClientDataSampleStatus.Estimated;
                case DataSampleStatus.User:
                    return ClientDataSampleStatus.User;
                default:
                    return ClientDataSampleStatus.Raw;
            }
        }

        // Samples in [Start, End]. With an aggregation and a period: one sample per period from Start; a period with no
        // valid value gives a missing sample when flag is set and is left out otherwise.
        public static IEnumerable<ClientDoubleDataSample> GetDataSamples(ClientDataSampleQuery clientDataSampleQuery, ScalarTimeSeries scalarTimeSeries, IExtendedFormattedDataSampleConverter conv, bool flag)
        {
            var query = clientDataSampleQuery;
            var samples = TimeSeriesSamples.Between(scalarTimeSeries, query.Start, query.End);

            if (query.Aggregation != AggregationFunction.None && query.AggregationPeriod is TimeSpan period && period > TimeSpan.Zero)
            {
                samples = Aggregate(samples, query.Start, query.End, period, query.Aggregation)
                    .Where(s => flag || !s.IsMissing)
                    .ToList();
            }

            return samples
                .Select(s => new ClientDoubleDataSample(s, s.IsMissing ? ClientFormattedDoubleValue.CreateEmpty() : new ClientFormattedDoubleValue(conv.GetFormattedDataSample(scalarTimeSeries.Quantity, s))))
                .ToArray();
        }

        private static List<DataSample<double>> Aggregate(List<DataSample<double>> samples, DateTime start, DateTime end, TimeSpan period, AggregationFunction function)
        {
            var result = new List<DataSample<double>>();
            for (DateTime bucketStart = start; ; bucketStart += period)
            {
                DateTime bucketEnd = bucketStart + period;
                bool lastBucket = bucketEnd >= end;
                var values = samples
                    .Where(s => s.Time >= bucketStart && (s.Time < bucketEnd || (lastBucket && s.Time <= end)))
                    .Where(s => s.IsValid && !s.IsMissing)
                    .Select(s => s.Value)
                    .ToList();

                if (values.Count == 0)
                {
                    var missing = DataSampleHelper.CreateRaw(bucketStart, 0d);
                    missing.IsMissing = true;
                    missing.IsValid = false;
                    result.Add(missing);
                }
                else
                {
                    result.Add(DataSampleHelper.CreateRaw(bucketStart, Combine(values, function)));
                }

                if (lastBucket)
                {
                    break;
                }
            }

            return result;
        }

        private static double Combine(List<double> values, AggregationFunction function)
        {
            switch (function)
            {
                case AggregationFunction.Sum:
                    return values.Sum();
                case AggregationFunction.Min:
                    return values.Min();
                case AggregationFunction.Max:
                    return values.Max();
                case AggregationFunction.Average:
                    return values.Average();
                default:
                    return values.Last();
            }
        }
    }
}
