/*
 * Receives time series source DTOs in a request body and converts them into a TimeSeriesDataQuery
 * by assigning its Sources.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using FendaVia.Em2s.Connectors.Em2sWebApi;

namespace FendaVia.Influx.WebApi.Data
{
    public class TimeSeriesDataQueryProxy
    {
        public List<DataConnectorAcquisitionContextTimeSeriesDto> Sources { get; set; }

        public TimeSeriesDataQuery ToTimeSeriesDataQuery()
        {
            return new TimeSeriesDataQuery { Sources = this.Sources };
        }
    }
}
