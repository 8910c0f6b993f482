/*
 * A response for plain map pushpins: the pushpins and the definitions of their entity types, with
 * no colour scale.
 */
using System.Runtime.Serialization;
using System.Web;

using FendaVia.Influx.Client;
using FendaVia.Influx.WebApi.Geography;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapPushpinResult
    {
        [DataMember]
        public MapPushpin[] Pushpins { get; set; } = null!;

        [DataMember]
        public MapPushpinEntityType[] TypesDefinitions { get; set; } = null!;
    }
}
