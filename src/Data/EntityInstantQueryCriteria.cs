/*
 * Selects entities for an instant query, either by their own id or by parent id, together with how
 * deep references are expanded.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class EntityInstantQueryCriteria
{
    [DataMember]
    public Guid? EntityId { get; set; }

    [DataMember]
    public Guid? ParentId { get; set; }
    
    [DataMember]
    public int QueryDepth { get; set; }
}
