// Stand-in for the platform's spatial (raster) time series, its WMS raster layer entity and its data source.
// The grids are kept on the series (entities file): {"$type":"FendaVia.Influx.Spatial.SpatialTimeSeries, Platform.Stubs",
// "Id":"…","Name":"Rain radar","Columns":3,"Rows":2,"Extent":{"North":45.1,"South":45.0,"East":5.1,"West":5.0},
// "Rasters":[{"Time":"…Z","IsValid":true,"Value":[0.1,0.2,0.3,0.4,0.5,0.6]}]} (values row by row, north row first).
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx.Spatial
{
    public class GeoBound
    {
        public GeoBound(double north, double south, double east, double west)
        {
            North = north;
            South = south;
            East = east;
            West = west;
        }

        public double North { get; }

        public double South { get; }

        public double East { get; }

        public double West { get; }
    }

    public class SpatialTimeSeries : TimeSeriesBase
    {
        public int Columns { get; set; }

        public int Rows { get; set; }

        public GeoBound Extent { get; set; }

        // One grid per time, sorted by time.
        public List<DataSample<double[]>> Rasters { get; set; } = new List<DataSample<double[]>>();

        // The last valid grid at or before the time, or null.
        internal DataSample<double[]> GetRasterAt(DateTime time)
        {
            return (Rasters ?? new List<DataSample<double[]>>())
                .Where(r => r != null && r.Value != null && r.IsValidAndNotMissing() && r.Time <= time)
                .OrderBy(r => r.Time)
                .LastOrDefault();
        }
    }

    public class SpatialWmsRasterLayer : EntityBase
    {
        public SpatialTimeSeries SpatialTimeSeries { get; set; }
    }

    // One grid of a spatial series: its time, geometry, values (null where missing), range and, when rendered, the
    // name under which its image is kept.
    public class RasterImageResult
    {
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public SpatialTimeSeries TimeSeries { get; set; }

        public DateTime? Time { get; internal set; }

        public int Columns { get; internal set; }

        public int Rows { get; internal set; }

        public GeoBound Extent { get; internal set; }

        public double?[] Values { get; internal set; } = Array.Empty<double?>();

        public double? Minimum { get; internal set; }

        public double? Maximum { get; internal set; }

        public string ImageName { get; internal set; }

        internal static RasterImageResult Create(SpatialTimeSeries timeSeries, DataSample<double[]> raster)
        {
            var result = new RasterImageResult
            {
                TimeSeries = timeSeries,
                Columns = timeSeries?.Columns ?? 0,
                Rows = timeSeries?.Rows ?? 0,
                Extent = timeSeries?.Extent
            };

            if (raster?.Value != null)
            {
                result.Time = raster.Time;
                result.Values = raster.Value.Select(v => double.IsFinite(v) ? v : (double?)null).ToArray();
                var known = result.Values.Where(v => v.HasValue).Select(v => v.Value).ToArray();
                result.Minimum = known.Length > 0 ? known.Min() : null;
                result.Maximum = known.Length > 0 ? known.Max() : null;
            }

            return result;
        }
    }

    public class SpatialTimeSeriesDataSource : DataSource
    {
        public Guid TimeSeriesId { get; set; }

        // The last grid of the series at or before the query's end.
        public RasterImageResult GetData(IDataSourceContext context, DataSourceIntervalQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            var entityStore = (context as DataSourceContext)?.EntityStore
                ?? throw new InvalidOperationException("The data source context gives no entity store.");
            var timeSeries = entityStore.GetEntityIfExists(TimeSeriesId) as SpatialTimeSeries
                ?? throw new InvalidOperationException($"No spatial time series has the id {TimeSeriesId}.");
            var raster = timeSeries.GetRasterAt(query.EndTime);
            if (raster != null && raster.Time < query.StartTime)
            {
                raster = null;
            }

            return RasterImageResult.Create(timeSeries, raster);
        }
    }
}
