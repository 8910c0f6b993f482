// Stand-in for the platform's 2D data source: pairs two series' stored samples taken at the same times (x, y).
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class Vector2DDataSource : DataSource
    {
        public Guid XTimeSeriesId { get; set; }

        public Guid YTimeSeriesId { get; set; }

        public ClientVector2DDataSampleResult GetData(IInfluxDataSourceContext influxDataSourceContext, WebDataSamplesQuery webDataSamplesQuery)
        {
            var store = influxDataSourceContext.EntityStore;
            var x = store.TryGetEntity<ScalarTimeSeries>(this.XTimeSeriesId) ?? throw new InvalidOperationException($"No scalar time series matches the id {this.XTimeSeriesId}.");
            var y = store.TryGetEntity<ScalarTimeSeries>(this.YTimeSeriesId) ?? throw new InvalidOperationException($"No scalar time series matches the id {this.YTimeSeriesId}.");

            var ySamples = TimeSeriesSamples.Between(y, webDataSamplesQuery.StartTime, webDataSamplesQuery.EndTime)
                .Where(s => !s.IsMissing)
                .GroupBy(s => s.Time)
                .ToDictionary(g => g.Key, g => g.Last());

            var data = TimeSeriesSamples.Between(x, webDataSamplesQuery.StartTime, webDataSamplesQuery.EndTime)
                .Where(s => !s.IsMissing && ySamples.ContainsKey(s.Time))
                .Select(s =>
                {
                    var other = ySamples[s.Time];
                    var vector = new ClientVector2D(ClientFormattedDoubleValue.Create(s.Value, x.Quantity), ClientFormattedDoubleValue.Create(other.Value, y.Quantity));
                    var sample = DataSampleHelper.CreateRaw(s.Time, vector);
                    sample.IsValid = s.IsValid && other.IsValid;
                    return new ClientVector2DDataSample(sample);
                })
                .ToArray();

            return new ClientVector2DDataSampleResult
            {
                XTimeSeriesInformation = new ClientTimeSeriesInformation(x),
                YTimeSeriesInformation = new ClientTimeSeriesInformation(y),
                Data = data
            };
        }
    }
}
