// Stand-in for the platform's client result DTOs of data sources (areas, tables, series collections) and user validation rules.
namespace FendaVia.Influx.Client
{
    // Outline of each area, and its series value at the query time keyed by area id.
    public class AreaResult
    {
        public List<MapGeometry> Geometries { get; set; } = new List<MapGeometry>();

        public Dictionary<Guid, ClientFormattedDoubleValue> Values { get; set; } = new Dictionary<Guid, ClientFormattedDoubleValue>();
    }

    // One column per series, one row per distinct sample time; Values[row][column] is null where a series has no sample.
    public class ClientTableValues
    {
        public ClientTimeSeriesInformation[] Columns { get; set; }

        public DateTime[] Times { get; set; }

        public ClientFormattedDoubleValue[][] Values { get; set; }
    }

    public class TimeSeriesCollectionResultItem
    {
        public ClientTimeSeriesInformation TimeSeriesInformation { get; set; }

        public ClientDoubleDataSample[] Data { get; set; }
    }

    // A user rule that marks the samples of a series in [StartTime, EndTime] as invalid.
    public class ClientUserDataValidationRule
    {
        public Guid Id { get; set; }

        public Guid TimeSeriesId { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public string Comment { get; set; }
    }
}
