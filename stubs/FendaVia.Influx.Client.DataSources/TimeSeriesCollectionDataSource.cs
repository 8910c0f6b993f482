// Stand-in for the platform's collection data source (ICollectionDataSource): the scalar series of an entity (all of
// its series properties, or those named), each with its stored samples over the period that ends at the query time.
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class TimeSeriesCollectionDataSource : DataSource, ICollectionDataSource
    {
        // The entity; the query's EntityId when null.
        public Guid? EntityId { get; set; }

        // Names of the entity's scalar series properties; all of them when empty.
        public string[] TimeSeriesNames { get; set; }

        // Length of the period read before the query time.
        public TimeSpan Period { get; set; } = TimeSpan.FromDays(1);

        public TimeSeriesCollectionResultItem[] GetData(IInfluxDataSourceContext influxDataSourceContext, WebDataQuery webDataQuery)
        {
            Guid id = this.EntityId ?? webDataQuery?.EntityId ?? throw new InvalidOperationException("No entity is given to the collection data source.");
            var entity = influxDataSourceContext.EntityStore.GetEntityIfExists(id)
                ?? throw new InvalidOperationException($"No entity matches the id {id}.");
            var end = (webDataQuery?.TimeContext ?? new TimeContext { UseMostRecentValues = true }).QueryTime;

            var wanted = this.TimeSeriesNames != null && this.TimeSeriesNames.Length > 0 ? new HashSet<string>(this.TimeSeriesNames, StringComparer.OrdinalIgnoreCase) : null;
            return TimeSeriesSamples.GetScalarTimeSeriesProperties(entity)
                .Where(p => wanted == null || wanted.Contains(p.Name))
                .Select(p => new TimeSeriesCollectionResultItem
                {
                    TimeSeriesInformation = new ClientTimeSeriesInformation(p.TimeSeries),
                    Data = TimeSeriesSamples.Between(p.TimeSeries, end - this.Period, end).Select(s => new ClientDoubleDataSample(s, p.TimeSeries.Quantity)).ToArray()
                })
                .ToArray();
        }
    }
}
