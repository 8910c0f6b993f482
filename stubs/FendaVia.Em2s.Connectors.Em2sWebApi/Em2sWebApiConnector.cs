// Stand-in for the platform's Em2s Web API data connector entity and its time series data query contracts.
namespace FendaVia.Em2s.Connectors.Em2sWebApi
{
    public class Em2sWebApiDataConnector : EntityBase
    {
    }

    public class DataConnectorAcquisitionContextTimeSeriesDto
    {
    }

    public class TimeSeriesDataQuery
    {
        public List<DataConnectorAcquisitionContextTimeSeriesDto> Sources { get; set; }
    }
}
