/*
 * A response for coloured pushpins: the pushpins, the definitions of their entity types, and the
 * colour scale used for them, given as a raster image scale.
 */
using System.Runtime.Serialization;
using System.Web;

using FendaVia.Influx.Client;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.WebApi.Geography;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapColoredPushpinResult
    {
        [DataMember]
        public MapColoredPushpin[] Pushpins { get; set; } = null!;

        [DataMember]
        public MapPushpinEntityType[] TypesDefinitions { get; set; } = null!;

        [DataMember]
        public RasterImageScale ColorScale { get; set; } = null!;
    }
}
