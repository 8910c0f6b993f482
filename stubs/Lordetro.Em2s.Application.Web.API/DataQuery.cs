// Stand-in for the platform's web data query: the body of a data request (its query, its data
// sources and the client's application context).
using Lordetro.Em2s.Application.TimeSeries;

namespace Lordetro.Em2s.Application.Web.API
{
    public class ApplicationContext
    {
        // The client's context adds nothing here: the data sources read the one in-memory platform
        // through the context the factory (registered by the host) creates.
        public IDataSourceContext ConvertToDataSourceContext(DataSourceContextFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            return factory.CreateContext();
        }
    }

    public class DataQuery<TQuery, TDataSource>
    {
        public ApplicationContext ApplicationContext { get; set; } = new ApplicationContext();

        public TDataSource[] DataSources { get; set; } = Array.Empty<TDataSource>();

        public TQuery Query { get; set; }
    }
}
