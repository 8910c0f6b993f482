/*
 * Request body for saving a synoptic: current name, new name and content string, all serialized
 * data members.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class SynopticDefinition
    {
        public SynopticDefinition()
        {
        }

        [DataMember]
        public string CurrentName { get; set; }

        [DataMember]
        public string NewName { get; set; }

        [DataMember]
        public string Content { get; set; }
    }
}
