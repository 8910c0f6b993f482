// Stand-in for the platform's data source context: what a client data source reads from (the entity store).
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Client
{
    public interface IInfluxDataSourceContext
    {
        IExecutionEntityStore EntityStore { get; }
    }

    public class InfluxDataSourceContext : IInfluxDataSourceContext
    {
        public InfluxDataSourceContext(IExecutionEntityStore store)
        {
            this.EntityStore = store ?? throw new ArgumentNullException(nameof(store));
        }

        public IExecutionEntityStore EntityStore { get; }
    }
}
