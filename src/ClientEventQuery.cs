/*
 * Event search filter posted by clients: severities, status ids, event-definition type ids, an
 * optional node id and a time window whose setters check each bound against the other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Events;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class ClientEventQuery
		{
				private DateTime? startTime;
				private DateTime? endTime;

				[DataMember]
				public List<EventSeverity> Severities { get; set; }

				/// <summary>
				/// Should be EventStatus.Id
				/// </summary>
				[DataMember]
				public List<int> Statuses { get; set; }

				/// <summary>
				/// EventDefinition type
				/// </summary>
				[DataMember]
				public List<Guid> Types { get; set; }

				[DataMember]
				public DateTime? StartTime
				{
						get { return startTime; }
						set
						{
								// Each setter checks the value with IsUtcDateTime and
								// HasNoMillisecond, then requires the start to be at or before the
								// end. If either bound is null the comparison is skipped. Example:
								// with EndTime at 09:00, setting StartTime to 10:00 fails the
								// check.
								value.IsUtcDateTime();
								value.HasNoMillisecond();
								ContractUtils.Requires<ArgumentException>(!value.HasValue || !EndTime.HasValue || value.Value <= EndTime.Value);

								startTime = value;
						}
				}

				[DataMember]
				public DateTime? EndTime
				{
						get { return endTime; }
						set
						{
								value.IsUtcDateTime();
								value.HasNoMillisecond();
								ContractUtils.Requires<ArgumentException>(!value.HasValue || !StartTime.HasValue || StartTime.Value <= value.Value);

								endTime = value;
						}
				}

				[DataMember]
				public string NodeId { get; set; }
		}
}
