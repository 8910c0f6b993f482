/*
 * Data contract for a sewer profile: a name, a ground-display flag, and arrays of conduit
 * sections, gates and annotations. Each member sets an explicit lower-camel Name, so the
 * serialized keys do not follow the C# property names.
 */
using System.Runtime.Serialization;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi.Data
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class SewerProfile
    {
        [DataMember(Name=("name"))]
        public string Name { get; set; }

        [DataMember(Name=("displayGround"))]
        public bool DisplayGround { get; set; }

        [DataMember(Name=("sections"))]
        public SewerConduit[] Sections { get;set; }
        
        [DataMember(Name=("gates"))]
        public SewerGate[] Gates { get;set; }

        [DataMember(Name=("annotations"))]
        public SewerAnnotation[] Annotations { get; set; }
    }
}
