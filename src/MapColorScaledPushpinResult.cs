/*
 * A response for colour-scaled pushpins: the coloured pushpins plus definitions of the entity
 * types they belong to. Both arrays start empty.
 */
using System.Runtime.Serialization;

using FendaVia.Influx.Client;
using FendaVia.Influx.WebApi.Geography;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapColorScaledPushpinResult
    {
        public MapColorScaledPushpinResult()
        {
            Pushpins = [];
            TypesDefinitions = [];
        }

        [DataMember]
        public MapColoredPushpin[] Pushpins { get; set; }

        [DataMember]
        public MapPushpinEntityType[] TypesDefinitions { get; set; }
    }
}
