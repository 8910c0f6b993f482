// Stand-in for the platform's urban-drainage chart data sources (descriptions of what a chart
// shows; the discriminator is DataSourceTypeName = the class name).
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Em2sExtensions.DataSources
{
    // A scalar indicator computed for an entity (IndicatorEntityId) or read from a series (TimeSeriesId).
    public class ScalarIndicatorDataSource : DataSource
    {
        public ScalarIndicatorDataSource()
        {
            DataSourceTypeName = nameof(ScalarIndicatorDataSource);
        }

        public Guid? IndicatorEntityId { get; set; }

        public Guid TimeSeriesId { get; set; }
    }

    // A scalar series over an interval, given directly (TimeSeriesId) or through an entity (EntityId).
    public class ScalarTimeSeriesIntervalDataSource : DataSource
    {
        public ScalarTimeSeriesIntervalDataSource()
        {
            DataSourceTypeName = nameof(ScalarTimeSeriesIntervalDataSource);
        }

        public Guid? EntityId { get; set; }

        public Guid TimeSeriesId { get; set; }
    }

    // A scalar series, given directly (TimeSeriesId) or through an entity (EntityId).
    public class UDScalarTimeSeriesDataSource : DataSource
    {
        public UDScalarTimeSeriesDataSource()
        {
            DataSourceTypeName = nameof(UDScalarTimeSeriesDataSource);
        }

        public Guid? EntityId { get; set; }

        public Guid TimeSeriesId { get; set; }
    }
}
