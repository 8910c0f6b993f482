// Stand-in for the platform's client query bodies (data sources in them bind by their DataSourceTypeName, see DataSource).
using FendaVia.Influx.Client.DataSources;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client
{
    public abstract class WebDataQueryBase
    {
    }

    public class WebDataQuery : WebDataQueryBase
    {
        public DataSource DataSource { get; set; }

        public Guid? EntityId { get; set; }

        public TimeContext TimeContext { get; set; }
    }

    public class WebDataSamplesQuery : WebDataQueryBase
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool DisableDataSimplification { get; set; }

        public DataSource[] DataSources { get; set; }

        public Guid? EntityId { get; set; }
    }

    public class WebInstantDataQuery : WebDataQueryBase
    {
        public DataSource[] DataSources { get; set; }

        // The time the instant values are read at (now when absent).
        public TimeContext TimeContext { get; set; }
    }

    public class WebNamedValuesQuery : WebDataQueryBase
    {
        public NamedValuesDataSource DataSource { get; set; }

        public TimeContext TimeContext { get; set; }
    }

    public class WebAreaQuery : WebDataQueryBase
    {
        public DataSource DataSource { get; set; }

        public TimeContext TimeContext { get; set; }
    }

    public class TableDataSourceWebDataQuery : WebDataQueryBase
    {
        public TableDataSource DataSource { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class WebDataElementQuery
    {
        public Guid? EntityId { get; set; }

        public TimeContext TimeContext { get; set; }
    }

    public class WebDataMapLayerQuery
    {
        public string Hierarchy { get; set; }

        public IEnumerable<string> Elements { get; set; } = Array.Empty<string>();

        public EntityTypesWithFilter[] EntityTypesWithFilter { get; set; } = Array.Empty<EntityTypesWithFilter>();

        public TimeContext TimeContext { get; set; }
    }
}
