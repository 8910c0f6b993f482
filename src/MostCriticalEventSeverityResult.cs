/*
 * Carries the entity id and the most critical severity found for it; Severity stays null when no
 * event matched.
 */
using FendaVia.Influx.Events;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class MostCriticalEventSeverityResult
{
    [DataMember]
    public Guid EntityId { get; set; }

    [DataMember]
    public EventSeverity? Severity { get; set; }
}
