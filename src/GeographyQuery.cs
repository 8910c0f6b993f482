/*
 * A request naming the entities whose geography is wanted, with an optional parent entity
 * identifier.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class GeographyQuery
    {
        [DataMember]
        public Guid[] Entities { get; set; } = null!;

        [DataMember]
        public Guid? ParentId { get; set; }
    }
}
