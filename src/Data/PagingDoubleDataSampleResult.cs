/*
 * Data-contract result holding a total element count, time series descriptions and rows of double
 * samples. The empty constructor lets a serializer create it before setting the members.
 */
using System.Runtime.Serialization;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Data
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class PagingDoubleDataSampleResult
    {
        public PagingDoubleDataSampleResult()
        {
        }

        [DataMember] 
        public int TotalElements { get; set; }

        [DataMember]
        public ClientTimeSeriesInformation[] TimeSeries { get; set; }

        [DataMember]
        public PagingDoubleDataSampleRow[] Rows { get; set; }
    }
}
