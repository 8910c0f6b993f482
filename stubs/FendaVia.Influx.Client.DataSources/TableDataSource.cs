// Stand-in for the platform's table data source: several series' stored samples side by side, one row per sample time.
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class TableDataSource : DataSource
    {
        public Guid[] TimeSeriesIds { get; set; }

        public Task<ClientTableValues> GetDataAsync(IInfluxDataSourceContext influxDataSourceContext, TableDataSourceWebDataQuery tableDataSourceWebDataQuery)
        {
            var query = tableDataSourceWebDataQuery;
            var columns = (this.TimeSeriesIds ?? Array.Empty<Guid>())
                .Select(id => influxDataSourceContext.EntityStore.TryGetEntity<ScalarTimeSeries>(id)
                    ?? throw new InvalidOperationException($"No scalar time series matches the id {id}."))
                .ToArray();
            var samples = columns
                .Select(ts => TimeSeriesSamples.Between(ts, query.StartTime, query.EndTime).GroupBy(s => s.Time).ToDictionary(g => g.Key, g => g.Last()))
                .ToArray();
            var times = samples.SelectMany(s => s.Keys).Distinct().OrderBy(t => t).ToArray();

            var values = times
                .Select(time => columns
                    .Select((ts, i) => samples[i].TryGetValue(time, out var sample) && !sample.IsMissing
                        ? ClientFormattedDoubleValue.Create(sample.Value, ts.Quantity)
                        : null)
                    .ToArray())
                .ToArray();

            return Task.FromResult(new ClientTableValues
            {
                Columns = columns.Select(ts => new ClientTimeSeriesInformation(ts)).ToArray(),
                Times = times,
                Values = values
            });
        }
    }
}
