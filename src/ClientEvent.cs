/*
 * Event data contract that adds occurrences and a list of allowed status actions to the event
 * summary. GetStatusAction maps a status to the actions offered from it, and AddActions merges new
 * actions into the instance's list.
 */
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Influx.Events;
using FendaVia.Influx.WebApi.Events;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0", Name = "Event")]
		public sealed class ClientEvent : ClientEventInfo
		{
				public ClientEvent()
				{
						EventActions = new EventStatusAction[] { };
				}

				[DataMember]
				public ClientEventOccurrence[] Occurrences { get; set; }

				[DataMember]
				public EventStatusAction[] EventActions { get; private set; }

				/// <summary>
				/// A null or unlisted status gives an empty array. For example, Over offers
				/// Rejected and Closed, while New offers only Confirmed.
				/// </summary>
				public static EventStatusAction[] GetStatusAction(EventStatus status)
				{
						if (status == null)
								return new EventStatusAction[] { };
						if (status == EventStatus.New) return new[] { EventStatusAction.Confirmed };
						if (status == EventStatus.Over) return new[] { EventStatusAction.Rejected, EventStatusAction.Closed };
						if (status == EventStatus.Confirmed) return new[] { EventStatusAction.New };
						if (status == EventStatus.Closed) return new[] { EventStatusAction.Rejected };
						if (status == EventStatus.Rejected) return new[] { EventStatusAction.Closed };
						return new EventStatusAction[] { };
				}

				public void AddActions(params EventStatusAction[] actions)
				{
						// Existing actions stay first and Distinct drops repeats, so adding Closed
						// twice keeps a single entry.
						var distinctActions = this.EventActions.Concat(actions).Distinct();
						EventActions = distinctActions.ToArray();
				}
		}
}
