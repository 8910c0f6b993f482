/*
 * Builds the option lists a client can filter events by, plus a default query. Types come from the
 * event types in the execution entity store, ordered by name. Statuses depend on the caller's
 * EventsViewer permission, severities come from the enum, and the default query selects New and
 * Over.
 */
using System.Linq;
using System.Runtime.Serialization;
using Lordetro.Em2s.Application.Authorization;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class ClientEventQueryOptions
    {
	    public ClientEventQueryOptions(IExecutionEntityStore executionEntityStore, IAuthorizationChecker authorizationChecker)
	    {
		    Types = executionEntityStore.Entities.OfType<EventType>()
			    .OrderBy(e => e.Name)
			    .Select(e => new ObjectValueDescription(e.Id, e.Name))
			    .ToArray();

		    // The permission check is awaited synchronously, so the constructor blocks until it
		    // completes.
		    if(authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsViewer).GetAwaiter().GetResult())
		    {
			   Statuses = EventStatus.GetRegisteredStatuses();
		    }
			else 
		    {
			    // Without the permission, DetectionInProgress and Deleted are removed by comparing
			    // each registered status value, cast to byte, with their ids.
			    Statuses = EventStatus.GetRegisteredStatuses().Where(e=> (byte)e.Value != EventStatus.DetectionInProgress.Id && (byte)e.Value != EventStatus.Deleted.Id).ToArray();
		    }
		    Severities = ObjectValueDescription.GetFromEnum<EventSeverity>();
		    DefaultQuery = new ClientEventQuery
		    {
			    Statuses = new System.Collections.Generic.List<int> {EventStatus.New.Id, EventStatus.Over.Id}
		    };
	    }

	    [DataMember]
        public ObjectValueDescription[] Types { get; private set; }

        [DataMember]
        public ObjectValueDescription[] Statuses { get; private set; }

        [DataMember]
        public ObjectValueDescription[] Severities { get; private set; }

        [DataMember]
        public ClientEventQuery DefaultQuery { get; private set; }
    }
}
