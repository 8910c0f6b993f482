/*
 * Response body pairing property strings with map geometries; the constructor starts both lists
 * empty, so they are non-null unless a caller sets null.
 */
using FendaVia.Influx.Client;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    [DataContract]
    public class GeographicEntityResponse
    {
        public GeographicEntityResponse()
        {
            Properties = new List<string>();
            Geometries = new List<MapGeometry>();
        }

        [DataMember]
        public List<string> Properties { get; set; }

        [DataMember]
        public List<MapGeometry> Geometries { get; set; }
    }
}
