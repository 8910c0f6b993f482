// Stand-in for the platform's event records. Events are produced by the platform's detection engine, which
// is not rebuilt: they are records of the entities file, e.g. {"$type":"FendaVia.Influx.Events.Event, Platform.Stubs",
// "Id":1,"Entity":"<entity id>","Definition":"<definition id>","Severity":"Critical","Status":"New",
// "DetectedTime":"…Z","StartTime":"…Z","EndTime":"…Z","Quantification":12.5,
// "Occurrences":[{"StartTime":"…Z","EndTime":"…Z","Quantification":12.5}]}.
using System.Runtime.Serialization;
using FendaVia.Em2s;
using Newtonsoft.Json;

namespace FendaVia.Influx.Events
{
    public class Event
    {
        [JsonProperty("Occurrences")]
        private List<EventOccurrence> occurrences = new List<EventOccurrence>();

        [JsonProperty]
        public long Id { get; private set; }

        [JsonIgnore]
        public IEntityBase Entity { get; internal set; }

        [JsonProperty("Entity")]
        internal Guid EntityId { get; set; }

        [JsonIgnore]
        public EventDefinition Definition => EventDefinition.TryGet(DefinitionId);

        [JsonProperty("Definition")]
        internal Guid DefinitionId { get; set; }

        [JsonProperty]
        public EventSeverity Severity { get; private set; }

        [JsonIgnore]
        public EventStatus Status { get; internal set; } = EventStatus.New;

        [JsonProperty]
        public DateTime DetectedTime { get; private set; }

        [JsonProperty]
        public DateTime StartTime { get; internal set; }

        [JsonProperty]
        public DateTime EndTime { get; internal set; }

        [JsonProperty]
        public double Quantification { get; internal set; }

        [JsonIgnore]
        public IReadOnlyList<EventOccurrence> Occurrences => occurrences;

        [JsonIgnore]
        public EventOccurrence LastOccurrence => occurrences.OrderBy(o => o.StartTime).LastOrDefault();

        // The status as written in the entities file: its id or its name.
        [JsonProperty("Status")]
        private object StatusValue
        {
            get => Status.Id;
            set => Status = value == null ? EventStatus.New : EventStatus.FromValue(value);
        }

        // An event still in progress has no end yet.
        internal bool IsOpen =>
            ReferenceEquals(Status, EventStatus.New)
            || ReferenceEquals(Status, EventStatus.Confirmed)
            || ReferenceEquals(Status, EventStatus.DetectionInProgress)
            || EndTime == default
            || EndTime < StartTime;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            occurrences = (occurrences ?? new List<EventOccurrence>()).Where(o => o != null).OrderBy(o => o.StartTime).ToList();
            foreach (var occurrence in occurrences)
            {
                occurrence.Event = this;
            }

            // The platform keeps an open event's end at its latest detection: the end of its last occurrence, else its start.
            if (EndTime == default)
            {
                EndTime = occurrences.Count > 0 ? occurrences.Max(o => o.EndTime) : StartTime;
            }
        }
    }

    public class EventOccurrence
    {
        [JsonProperty]
        public DateTime StartTime { get; private set; }

        [JsonProperty]
        public DateTime EndTime { get; private set; }

        [JsonProperty]
        public double Quantification { get; private set; }

        [JsonIgnore]
        public Event Event { get; internal set; }
    }

    public interface IEventPersistenceInfo
    {
        Guid EntityId { get; }

        EventSeverity Severity { get; }

        long Id { get; }

        Guid DefinitionId { get; }

        double Quantification { get; }

        DateTime DetectedTime { get; }

        DateTime StartTime { get; }

        DateTime EndTime { get; }

        byte StatusId { get; }

        IList<IEventOccurrencePersistenceInfo> Occurrences { get; }
    }

    public interface IEventOccurrencePersistenceInfo
    {
        DateTime StartTime { get; }

        DateTime EndTime { get; }
    }

    // The persistence view of a stored event: it reads the same instance, so status changes show at once.
    internal sealed class EventPersistenceInfo : IEventPersistenceInfo
    {
        private readonly Event source;

        internal EventPersistenceInfo(Event source)
        {
            this.source = source;
        }

        public Guid EntityId => source.EntityId;

        public EventSeverity Severity => source.Severity;

        public long Id => source.Id;

        public Guid DefinitionId => source.DefinitionId;

        public double Quantification => source.Quantification;

        public DateTime DetectedTime => source.DetectedTime;

        public DateTime StartTime => source.StartTime;

        public DateTime EndTime => source.EndTime;

        public byte StatusId => source.Status.Id;

        public IList<IEventOccurrencePersistenceInfo> Occurrences =>
            source.Occurrences.Select(o => (IEventOccurrencePersistenceInfo)new EventOccurrencePersistenceInfo(o)).ToList();
    }

    internal sealed class EventOccurrencePersistenceInfo : IEventOccurrencePersistenceInfo
    {
        private readonly EventOccurrence source;

        internal EventOccurrencePersistenceInfo(EventOccurrence source)
        {
            this.source = source;
        }

        public DateTime StartTime => source.StartTime;

        public DateTime EndTime => source.EndTime;
    }
}
