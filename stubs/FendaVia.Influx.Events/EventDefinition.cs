// Stand-in for the platform's event definitions and event types. Definitions are records of the entities
// file, e.g. {"$type":"FendaVia.Influx.Events.EventDefinition, Platform.Stubs","Id":"…","Name":"High level",
// "EventType":"<EventType entity id>","Category":"Hydraulic","StandardEventType":"HighLevel","QuantificationUnit":"Volume"};
// the event manager registers them when it loads.
using FendaVia.Em2s;
using Newtonsoft.Json;

namespace FendaVia.Influx.Events
{
    public enum EventCategory
    {
        Hydraulic,
        Metrology,
        Quality,
        Equipment,
        Weather
    }

    public enum StandardEventType
    {
        Overflow,
        HighLevel,
        LowLevel,
        Rainfall,
        Flooding,
        MissingData,
        SensorFailure
    }

    public class EventType : EntityBase
    {
    }

    public class EventDefinition
    {
        private static readonly Dictionary<Guid, EventDefinition> Registry = new Dictionary<Guid, EventDefinition>();

        [JsonProperty]
        internal Guid Id { get; set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonIgnore]
        public EventType EventType { get; internal set; }

        [JsonProperty("EventType")]
        internal Guid? EventTypeId { get; set; }

        [JsonProperty]
        public EventCategory Category { get; private set; }

        [JsonProperty]
        public StandardEventType? StandardEventType { get; private set; }

        [JsonProperty]
        public StandardQuantities? QuantificationUnit { get; private set; }

        public static EventDefinition TryGet(Guid id)
        {
            lock (Registry)
            {
                return Registry.TryGetValue(id, out var definition) ? definition : null;
            }
        }

        public static IEnumerable<EventDefinition> FromEventType(Guid eventTypeId)
        {
            lock (Registry)
            {
                return Registry.Values.Where(d => d.EventTypeId == eventTypeId).ToArray();
            }
        }

        internal static void Register(EventDefinition definition)
        {
            lock (Registry)
            {
                Registry[definition.Id] = definition;
            }
        }

        internal static EventDefinition[] GetAll()
        {
            lock (Registry)
            {
                return Registry.Values.ToArray();
            }
        }
    }
}
