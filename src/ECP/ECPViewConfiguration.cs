/*
 * Collects everything an ECP view sends to the client. It holds the configuration of the main
 * entity, the configurations of its linked entities, a growing list of areas, day counts, a volume
 * ratio and a colour scale. Instances are built inside the assembly, and areas are added through
 * AppendArea.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi.ECP
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class ECPViewConfiguration
    {
        /// <summary>
        /// Both collections start out empty rather than null, so AppendArea can add areas straight
        /// away and an unfilled configuration still serializes as empty lists.
        /// </summary>
        internal ECPViewConfiguration()
        {
            LinkedEntities = new LinkedEntityConfiguration[0];
            Areas          = new List<ECPArea>();
        }

        [DataMember(Name= "entity")]
        public EntityConfiguration Entity { get; set; }

        /// <summary>
        /// LinkedEntities
        /// </summary>
        [DataMember(Name = "linkedEntities")]
        public LinkedEntityConfiguration[] LinkedEntities { get; set; }

        /// <summary>
        /// No Name is given here, so the member is serialized under its property name, Areas.
        /// </summary>
        [DataMember] public List<ECPArea> Areas { get; set; }

        /// <summary>
        /// ValidDays and TotalDays are doubles, so fractional day counts pass through unchanged.
        /// </summary>
        [DataMember(Name = "ValidDays")]
        public double ValidDays { get; set; }

        [DataMember(Name = "TotalDays")]
        public double TotalDays { get; set; }

        [DataMember(Name = "ValidTotalVolumeRatio")]
        public ClientFormattedDoubleValue  ValidTotalVolumeRatio { get; set; }

        [DataMember(Name = "ColorScale")]
        public ClientColorScale  ColorScale { get; set; }

        public void AppendArea(params CollectionSystemBase[] areas)
        {
            // Each passed area becomes an ECPArea built from the area and its own Surface, and
            // these are appended in argument order. Calling with no arguments adds nothing.
            areas.Select(area => new ECPArea(area, area.Surface)).ForEach(ecpArea => { Areas.Add(ecpArea); });
        }
    }
}
