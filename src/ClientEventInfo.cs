/*
 * Serializable event summary sent to web clients: ids, category and type labels, the related
 * entity, detection, start and end times, the last occurrence window, severity, status, an icon
 * and a formatted display value. The end time and the last-occurrence times are nullable, so an
 * event may lack them.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class ClientEventInfo
		{
				[DataMember] public long Id { get; set; }
				[DataMember] public string Category { get; set; }
				[DataMember] public string EventDefinition { get; set; }
				[DataMember] public string EventType { get; set; }
				[DataMember] public Guid EntityId { get; set; }
				[DataMember] public string EntityName { get; set; }
				[DataMember] public DateTime DetectedTime { get; set; }
				[DataMember] public DateTime StartTime { get; set; }
				[DataMember] public DateTime? EndTime { get; set; }
				[DataMember] public DateTime? LastOccurenceStart { get; set; }
				[DataMember] public DateTime? LastOccurenceEnd { get; set; }
				[DataMember] public EventSeverity Severity { get; set; }
				[DataMember] public EventStatus Status { get; set; }
				[DataMember] public string EventTypeIcon { get; set; }
				/// <summary>
				/// The explicit member name sets the serialized key to lower camel case, unlike the
				/// other members, which use their property names.
				/// </summary>
				[DataMember(Name="eventTypeDefinitionId")]
				public string EventTypeDefinitionId { get; set; }
				[DataMember] public ClientFormattedDoubleValue DisplayValue { get; set; }
		}
}
