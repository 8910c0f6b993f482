// Stand-in for the platform's time zone of a data import: converts the file's local times to UTC.
using Newtonsoft.Json;

namespace FendaVia.Influx.Execution.WorkUnits.Production
{
    public interface ITimeZone
    {
        DateTime? ConvertTimeToUtc(DateTime time);
    }

    // A system time zone by id (IANA or Windows id, as the system knows them).
    public class SystemTimeZone : ITimeZone
    {
        private readonly TimeZoneInfo timeZone;

        [JsonConstructor]
        public SystemTimeZone(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("A time zone id is required.", nameof(id));
            }

            timeZone = TimeZoneInfo.FindSystemTimeZoneById(id);
            Id = id;
        }

        public string Id { get; }

        // A UTC time is kept; a local time of this zone is converted; null for a time that does not exist in the
        // zone (skipped by a daylight saving change).
        public DateTime? ConvertTimeToUtc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Utc)
            {
                return time;
            }

            var local = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            return timeZone.IsInvalidTime(local) ? null : TimeZoneInfo.ConvertTimeToUtc(local, timeZone);
        }
    }
}
