// Stand-in for the platform's area data source: outlines of geographic areas with a series value of each at the query time.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class AreaDataSource : DataSource
    {
        // The areas: these ids, or else the geographic children of ParentId.
        public Guid[] EntityIds { get; set; }

        public Guid? ParentId { get; set; }

        // Name of the scalar series property whose value colours each area; none when empty.
        public string TimeSeriesName { get; set; }

        public AreaResult GetData(IExtendedFormattedDataSampleConverter conv, IExecutionEntityStore store, WebAreaQuery webAreaQuery)
        {
            var areas = new List<IGeographicArea>();
            if (this.EntityIds != null && this.EntityIds.Length > 0)
            {
                areas.AddRange(this.EntityIds.Select(id => store.GetEntityIfExists(id)).OfType<IGeographicArea>());
            }
            else if (this.ParentId != null)
            {
                var parent = store.GetEntityIfExists(this.ParentId.Value);
                if (parent != null)
                {
                    areas.AddRange(store.GetChildren<IGeographicArea>(parent));
                }
            }

            var timeContext = webAreaQuery?.TimeContext ?? new TimeContext { UseMostRecentValues = true };
            var result = new AreaResult();
            foreach (var area in areas)
            {
                result.Geometries.Add(new MapGeometry(area));
                if (string.IsNullOrEmpty(this.TimeSeriesName) || area is not InfluxEntity influxEntity)
                {
                    continue;
                }

                var timeSeries = influxEntity.GetScalarTimeSeriesByPropertyName(this.TimeSeriesName);
                var sample = TimeSeriesSamples.LastAtOrBefore(timeSeries, timeContext.QueryTime, timeContext.FilterDataWithArrivalTime);
                result.Values[area.Id] = sample == null || sample.IsMissing
                    ? ClientFormattedDoubleValue.CreateEmpty()
                    : new ClientFormattedDoubleValue(conv.GetFormattedDataSample(timeSeries.Quantity, sample));
            }

            return result;
        }
    }
}
