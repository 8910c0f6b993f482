/*
 * Serializable pair of a type string and a time-series string under the web data contract
 * namespace.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class EntityPushpin
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string TimeSeries { get; set; }
    }
}
