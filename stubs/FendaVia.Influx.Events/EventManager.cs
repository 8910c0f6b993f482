// Stand-in for the platform's event manager: holds the events and event definitions of the entities file in
// memory, answers queries over them and changes them only where the module asks (status change, recompute).
// A status change is published on the "events" notification thread.
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Utils;

namespace FendaVia.Influx.Events
{
    public class EventQuery
    {
        public ICollection<EventStatus> Status { get; } = new List<EventStatus>();

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public long? Id { get; set; }

        public ICollection<EventSeverity> Severities { get; } = new List<EventSeverity>();

        public ICollection<EventDefinition> Definitions { get; } = new List<EventDefinition>();

        // Id, statuses (all but Deleted when none is given), severities, definitions, and an overlap of the
        // event's period [StartTime, EndTime, or no end while open] with [StartTime, EndTime).
        internal bool Matches(Event @event)
        {
            if (Id.HasValue && @event.Id != Id.Value)
            {
                return false;
            }

            if (Status.Count > 0 ? !Status.Contains(@event.Status) : ReferenceEquals(@event.Status, EventStatus.Deleted))
            {
                return false;
            }

            if (Severities.Count > 0 && !Severities.Contains(@event.Severity))
            {
                return false;
            }

            if (Definitions.Count > 0 && !Definitions.Any(d => d != null && d.Id == @event.DefinitionId))
            {
                return false;
            }

            if (EndTime.HasValue && @event.StartTime >= EndTime.Value)
            {
                return false;
            }

            if (StartTime.HasValue && !@event.IsOpen && @event.EndTime < StartTime.Value)
            {
                return false;
            }

            return true;
        }
    }

    public abstract class EventContentPoviderRegistration
    {
        public abstract void PopulateEntityDetails(InfluxEntity entity, Event @event, EntityDetails details);
    }

    public interface IEventManager
    {
        IEnumerable<IEventPersistenceInfo> GetList(EventQuery eventQuery);

        IEnumerable<Event> Get(EventQuery eventQuery);

        void ChangeStatus(Event @event, EventStatusChangeInfo info);

        EventContentPoviderRegistration[] GetClientEventEntityDetailsProvider(Event @event);

        void RecomputeAllEvents(DateTime start, DateTime end);
    }

    // Keep one instance for the whole host (singleton): it holds the only copy of the events.
    public class InMemoryEventManager : IEventManager
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly NotificationManager notificationManager;
        private readonly object gate = new object();
        private readonly List<Event> events;

        public InMemoryEventManager(IExecutionEntityStore entityStore, NotificationManager notificationManager)
        {
            this.entityStore = entityStore;
            this.notificationManager = notificationManager;

            foreach (var definition in DataFileRecords.Load<EventDefinition>())
            {
                EventDefinition.Register(definition);
            }

            events = DataFileRecords.Load<Event>().OrderBy(e => e.StartTime).ThenBy(e => e.Id).ToList();
        }

        public IEnumerable<IEventPersistenceInfo> GetList(EventQuery eventQuery)
        {
            return Get(eventQuery).Select(e => (IEventPersistenceInfo)new EventPersistenceInfo(e)).ToList();
        }

        public IEnumerable<Event> Get(EventQuery eventQuery)
        {
            var query = eventQuery ?? new EventQuery();
            lock (gate)
            {
                ResolveReferences();
                return events.Where(query.Matches).ToList();
            }
        }

        public void ChangeStatus(Event @event, EventStatusChangeInfo info)
        {
            if (@event == null)
            {
                throw new ArgumentNullException(nameof(@event));
            }

            if (info?.Status == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            lock (gate)
            {
                // The stored instance is changed, so the next queries see the new status.
                var stored = events.FirstOrDefault(e => e.Id == @event.Id) ?? @event;
                stored.Status = info.Status;
                @event.Status = info.Status;
            }

            notificationManager.Publish("events", new Notification { Type = "EventStatusChanged", Content = @event.Id });
        }

        // No content provider is registered with this stand-in: the generic entity details are used.
        public EventContentPoviderRegistration[] GetClientEventEntityDetailsProvider(Event @event)
        {
            return Array.Empty<EventContentPoviderRegistration>();
        }

        // Event detection is the platform's engine and is not rebuilt. Recomputing here refreshes, for the
        // events that overlap [start, end], their period and quantification from their stored occurrences
        // (start of the first, end of the last, largest quantification).
        public void RecomputeAllEvents(DateTime start, DateTime end)
        {
            var period = new EventQuery { StartTime = start, EndTime = end };
            lock (gate)
            {
                foreach (var @event in events.Where(period.Matches).Where(e => e.Occurrences.Count > 0))
                {
                    @event.StartTime = @event.Occurrences.Min(o => o.StartTime);
                    if (!@event.IsOpen)
                    {
                        @event.EndTime = @event.Occurrences.Max(o => o.EndTime);
                    }

                    @event.Quantification = @event.Occurrences.Max(o => o.Quantification);
                }
            }
        }

        // Entities and event types are taken from the entity store when first needed.
        private void ResolveReferences()
        {
            foreach (var @event in events.Where(e => e.Entity == null))
            {
                @event.Entity = entityStore.GetEntityIfExists(@event.EntityId);
            }

            foreach (var definition in EventDefinition.GetAll().Where(d => d.EventType == null && d.EventTypeId.HasValue))
            {
                definition.EventType = entityStore.GetEntityIfExists(definition.EventTypeId.Value) as EventType;
            }
        }
    }

    public class EventWithParentEntity
    {
        public EventWithParentEntity(IEventPersistenceInfo @event, EntityBase entity)
        {
            Event = @event;
            Entity = entity;
        }

        public IEventPersistenceInfo Event { get; }

        public EntityBase Entity { get; }
    }

    public interface IEventsService
    {
        Task<EventWithParentEntity[]> GetEventsAsync(EventQuery eventQuery, Guid? entityId);
    }

    public class InMemoryEventsService : IEventsService
    {
        private readonly IEventManager eventManager;
        private readonly IExecutionEntityStore entityStore;

        public InMemoryEventsService(IEventManager eventManager, IExecutionEntityStore entityStore)
        {
            this.eventManager = eventManager;
            this.entityStore = entityStore;
        }

        // The events of the query, each with its own entity; with an entity id, only the events of that
        // entity or of the entities below it (following the parent links).
        public Task<EventWithParentEntity[]> GetEventsAsync(EventQuery eventQuery, Guid? entityId)
        {
            var result = new List<EventWithParentEntity>();
            foreach (var info in eventManager.GetList(eventQuery))
            {
                if (entityStore.GetEntityIfExists(info.EntityId) is not EntityBase entity)
                {
                    continue;
                }

                if (entityId.HasValue && !IsSelfOrDescendant(entity, entityId.Value))
                {
                    continue;
                }

                result.Add(new EventWithParentEntity(info, entity));
            }

            return Task.FromResult(result.ToArray());
        }

        private static bool IsSelfOrDescendant(IEntityBase entity, Guid ancestorId)
        {
            var visited = new HashSet<Guid>();
            for (var current = entity; current != null && visited.Add(current.Id); current = current.Parent)
            {
                if (current.Id == ancestorId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
