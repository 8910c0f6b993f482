// Stand-in for the platform's scalar client data sources: read one scalar series' stored samples for a chart or table.
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client
{
    public abstract class ScalarDataSource : DataSource
    {
        public abstract Task<ClientDoubleDataSampleResult> GetDataAsync(IInfluxDataSourceContext context, WebDataQueryBase query);
    }

    public class ScalarTimeSeriesDataSourceLegacy : ScalarDataSource
    {
        public Guid TimeSeriesId { get; set; }

        public DataSamplesTypes DataSamplesType { get; set; }

        // Interval queries give the samples in [StartTime, EndTime]; instant queries the last sample at or before the query time.
        public override Task<ClientDoubleDataSampleResult> GetDataAsync(IInfluxDataSourceContext context, WebDataQueryBase query)
        {
            var timeSeries = context.EntityStore.TryGetEntity<ScalarTimeSeries>(this.TimeSeriesId)
                ?? throw new InvalidOperationException($"No scalar time series matches the id {this.TimeSeriesId}.");

            IEnumerable<DataSample<double>> samples;
            switch (query)
            {
                case WebDataSamplesQuery samplesQuery:
                    samples = TimeSeriesSamples.Read(timeSeries, samplesQuery.StartTime, samplesQuery.EndTime, this.DataSamplesType);
                    break;
                case WebInstantDataQuery instantQuery:
                    var timeContext = instantQuery.TimeContext ?? new TimeContext { UseMostRecentValues = true };
                    var sample = TimeSeriesSamples.LastAtOrBefore(timeSeries, timeContext.QueryTime, timeContext.FilterDataWithArrivalTime);
                    samples = sample == null ? Array.Empty<DataSample<double>>() : new[] { sample };
                    break;
                default:
                    throw new NotSupportedException($"{query?.GetType().Name ?? "A null query"} is not supported by {nameof(ScalarTimeSeriesDataSourceLegacy)}.");
            }

            var data = samples.Select(s => new ClientDoubleDataSample(s, timeSeries.Quantity)).ToArray();
            return Task.FromResult(new ClientDoubleDataSampleResult(new ClientTimeSeriesInformation(timeSeries), data));
        }
    }
}
