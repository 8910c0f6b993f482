/*
 * One row of double samples at a single time, with one ClientDoubleDataSample per column. The data
 * members carry no Name, so they serialize under their property names.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Data
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class PagingDoubleDataSampleRow
    {
        public PagingDoubleDataSampleRow(DateTime time, ClientDoubleDataSample[] columns)
        {
            Time = time;
            Columns = columns;
        }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public ClientDoubleDataSample[] Columns { get; set; }
    }
}
