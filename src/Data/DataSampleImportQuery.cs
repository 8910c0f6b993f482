/*
 * Carries one timestamped numeric sample for import, written under the member names time and
 * value.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class DataSampleImportQuery
{
    [DataMember(Name = "time")]
    public DateTime Time { get; set; }

    [DataMember(Name = "value")]
    public double Value { get; set; }
}
