// Stand-in for the platform's specialized repositories: rain events (records the platform's rain detection
// produces, taken from the entities file, e.g. {"$type":"FendaVia.Influx.SpecializedRepositories.RainEvent, Platform.Stubs",
// "Entity":"<entity id>","StartTime":"…Z","EndTime":"…Z"}) and the hierarchy parent reference of flux diagrams.
using FendaVia.Influx.Utils;
using Newtonsoft.Json;

namespace FendaVia.Influx.SpecializedRepositories
{
    public class HierarchyParent
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class RainEvent
    {
        [JsonProperty("Entity")]
        internal Guid EntityId { get; set; }

        [JsonProperty]
        public DateTime StartTime { get; private set; }

        // None while the rain event is still in progress.
        [JsonProperty]
        public DateTime? EndTime { get; private set; }
    }

    public class RainEventQuery
    {
        public RainEventQuery(Guid entityId, DateTime startTime, DateTime endTime)
        {
            EntityId = entityId;
            StartTime = startTime;
            EndTime = endTime;
        }

        internal Guid EntityId { get; }

        internal DateTime StartTime { get; }

        internal DateTime EndTime { get; }
    }

    public interface IRainEventRepository
    {
        IEnumerable<RainEvent> GetRainEvents(RainEventQuery query);
    }

    public class InMemoryRainEventRepository : IRainEventRepository
    {
        private readonly List<RainEvent> rainEvents;

        public InMemoryRainEventRepository()
        {
            rainEvents = DataFileRecords.Load<RainEvent>().OrderBy(e => e.StartTime).ToList();
        }

        // The rain events of the entity that overlap [StartTime, EndTime]; one still in progress has no end.
        public IEnumerable<RainEvent> GetRainEvents(RainEventQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            return rainEvents
                .Where(e => e.EntityId == query.EntityId)
                .Where(e => e.StartTime <= query.EndTime && (!e.EndTime.HasValue || e.EndTime.Value >= query.StartTime))
                .ToList();
        }
    }
}
