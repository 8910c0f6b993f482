/*
 * A request for colour-scaled map pushpins: the entity pushpins to colour, a time context, start
 * and end times, and per-type filters. The constructor sets both arrays to empty.
 */
using System;
using System.Runtime.Serialization;

using FendaVia.Influx.Client;
using FendaVia.Influx.Client.DataSources;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapColorScaledPushpinQuery
    {
        public MapColorScaledPushpinQuery()
        {
            Entities = [];
            EntityTypesWithFilter = [];
        }

        [DataMember]
        public EntityPushpin[] Entities { get; set; }

        [DataMember]
        public TimeContext TimeContext { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public EntityTypesWithFilter[] EntityTypesWithFilter { get; set; }
    }
}
