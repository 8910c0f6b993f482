// Stand-in for the platform's data source context (what a data source reads from: the in-memory entity store),
// its factory and the interval query of the spatial data requests.
using FendaVia.Influx.Execution;

namespace Lordetro.Em2s.Application.TimeSeries
{
    public interface IDataSourceContext
    {
    }

    internal sealed class DataSourceContext : IDataSourceContext
    {
        internal DataSourceContext(IExecutionEntityStore entityStore)
        {
            EntityStore = entityStore;
        }

        internal IExecutionEntityStore EntityStore { get; }
    }

    public class DataSourceContextFactory
    {
        private readonly IExecutionEntityStore entityStore;

        public DataSourceContextFactory(IExecutionEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // A context over the entity store (the series and their samples).
        internal IDataSourceContext CreateContext()
        {
            return new DataSourceContext(entityStore);
        }
    }

    // The period of a data request (filled from the request body).
    public class DataSourceIntervalQuery
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
