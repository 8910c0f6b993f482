// Stand-in for the platform's event statuses and severities: one shared instance per status, known by a byte id.
using Newtonsoft.Json;

namespace FendaVia.Influx.Events
{
    public enum EventSeverity
    {
        Critical = 0,
        Warning = 1,
        Information = 2
    }

    public class EventStatus
    {
        private static readonly List<EventStatus> Registered = new List<EventStatus>();

        public static EventStatus New { get; } = Register(1, nameof(New));

        public static EventStatus Confirmed { get; } = Register(2, nameof(Confirmed));

        public static EventStatus Over { get; } = Register(3, nameof(Over));

        public static EventStatus Closed { get; } = Register(4, nameof(Closed));

        public static EventStatus Rejected { get; } = Register(5, nameof(Rejected));

        public static EventStatus DetectionInProgress { get; } = Register(6, nameof(DetectionInProgress));

        public static EventStatus Deleted { get; } = Register(7, nameof(Deleted));

        private EventStatus(byte id, string name)
        {
            Id = id;
            Name = name;
        }

        public byte Id { get; }

        [JsonProperty]
        private string Name { get; }

        public static EventStatus FromId(int id)
        {
            var status = Registered.FirstOrDefault(s => s.Id == id);
            if (status == null)
            {
                throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown event status id.");
            }

            return status;
        }

        public static ObjectValueDescription[] GetRegisteredStatuses()
        {
            return Registered.Select(s => new ObjectValueDescription(s.Id, s.Name)).ToArray();
        }

        public override string ToString()
        {
            return Name;
        }

        // Reads a status written in the entities file as its id or its name.
        internal static EventStatus FromValue(object value)
        {
            if (value is string text)
            {
                if (int.TryParse(text, out var number))
                {
                    return FromId(number);
                }

                var status = Registered.FirstOrDefault(s => string.Equals(s.Name, text, StringComparison.OrdinalIgnoreCase));
                return status ?? throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown event status.");
            }

            return FromId(Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static EventStatus Register(byte id, string name)
        {
            var status = new EventStatus(id, name);
            Registered.Add(status);
            return status;
        }
    }

    public class EventStatusChangeInfo
    {
        public EventStatusChangeInfo(EventStatus eventStatus)
        {
            Status = eventStatus;
        }

        internal EventStatus Status { get; }
    }

    public class ObjectValueDescription
    {
        public ObjectValueDescription(object value, string description)
        {
            Value = value;
            Description = description;
        }

        public object Value { get; }

        public string Description { get; }

        public static ObjectValueDescription[] GetFromEnum<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues<TEnum>().Select(v => new ObjectValueDescription(v, v.ToString())).ToArray();
        }
    }
}
