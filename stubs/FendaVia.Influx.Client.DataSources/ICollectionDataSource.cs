// Stand-in for the platform's contract of client data sources that return a collection of series with their samples.
namespace FendaVia.Influx.Client.DataSources
{
    public interface ICollectionDataSource
    {
        TimeSeriesCollectionResultItem[] GetData(IInfluxDataSourceContext influxDataSourceContext, WebDataQuery webDataQuery);
    }
}
