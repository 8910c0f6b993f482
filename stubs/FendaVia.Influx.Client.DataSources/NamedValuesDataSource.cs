// Stand-in for the platform's named values data source: an entity's series values at the query time, by property name.
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class NamedValuesDataSource : DataSource
    {
        public Guid EntityId { get; set; }

        // Names of the entity's scalar series properties.
        public string[] TimeSeriesNames { get; set; }

        public Task<IEnumerable<ClientNamedValue>> GetDataAsync(IInfluxDataSourceContext influxDataSourceContext, WebNamedValuesQuery webNamedValuesQuery)
        {
            var entity = influxDataSourceContext.EntityStore.GetEntity<InfluxEntity>(this.EntityId)
                ?? throw new InvalidOperationException($"No entity matches the id {this.EntityId}.");
            var timeContext = webNamedValuesQuery?.TimeContext ?? new TimeContext { UseMostRecentValues = true };

            var result = new List<ClientNamedValue>();
            foreach (var name in this.TimeSeriesNames ?? Array.Empty<string>())
            {
                var timeSeries = entity.GetScalarTimeSeriesByPropertyName(name);
                var sample = TimeSeriesSamples.LastAtOrBefore(timeSeries, timeContext.QueryTime, timeContext.FilterDataWithArrivalTime);
                result.Add(new ClientNamedValue
                {
                    Name = name,
                    Value = sample == null || sample.IsMissing
                        ? ClientFormattedDoubleValue.CreateEmpty()
                        : ClientFormattedDoubleValue.Create(sample.Value, timeSeries.Quantity)
                });
            }

            return Task.FromResult<IEnumerable<ClientNamedValue>>(result);
        }
    }
}
