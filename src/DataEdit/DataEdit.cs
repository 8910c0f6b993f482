/*
 * Data contract for a data edit: a start and end time, plus an array of DataEditTimeSeries
 * entries.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.DataEdit
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class DataEdit
    {
        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public DataEditTimeSeries[] Data { get; set; }
    }
}
