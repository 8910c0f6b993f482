// Stand-in for the platform's alarm manager: alarm records come from AlarmLog entities of the entity store
// (entities file); acknowledging records who and when.
using FendaVia.Influx.Execution;
using Newtonsoft.Json;

namespace FendaVia.Em2s.Alarms
{
    public class AlarmSample
    {
        [JsonProperty]
        public long Id { get; private set; }

        public Guid? EntityId { get; set; }

        public string Message { get; set; }

        // When the alarm was raised.
        public DateTime Time { get; set; }

        // When the alarm condition ended; null while it lasts.
        public DateTime? EndTime { get; set; }

        public string AcknowledgedBy { get; set; }

        public DateTime? AcknowledgedTime { get; set; }

        // Active while its condition lasts or until it is acknowledged.
        [JsonIgnore]
        public bool IsActive => EndTime is null || AcknowledgedTime is null;
    }

    // Holds alarm records in the entities file.
    public class AlarmLog : EntityBase
    {
        public List<AlarmSample> Alarms { get; set; } = new List<AlarmSample>();
    }

    public enum AlarmStatusFilter
    {
        All,
        ActiveOnly,
    }

    public class AlarmSampleQuery
    {
        public AlarmStatusFilter Status { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    public interface IAlarmManager
    {
        IEnumerable<AlarmSample> Get(AlarmSampleQuery alarmSampleQuery);

        void Acknowledge(AlarmSample alarmSample, string userName);
    }

    public class InMemoryAlarmManager : IAlarmManager
    {
        private static readonly object Sync = new object();
        private readonly IEntityStore entityStore;

        public InMemoryAlarmManager(IEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // ActiveOnly: the active alarms. All: the alarms raised within [StartTime, EndTime] (each bound optional).
        // Ordered by time, most recent first.
        public IEnumerable<AlarmSample> Get(AlarmSampleQuery alarmSampleQuery)
        {
            ValidationHelper.IsNotNull(alarmSampleQuery, nameof(alarmSampleQuery));

            lock (Sync)
            {
                var alarms = entityStore.GetEntities<AlarmLog>()
                    .Where(log => log.Alarms != null)
                    .SelectMany(log => log.Alarms)
                    .Where(a => a != null);

                if (alarmSampleQuery.Status == AlarmStatusFilter.ActiveOnly)
                {
                    alarms = alarms.Where(a => a.IsActive);
                }

                if (alarmSampleQuery.StartTime.HasValue)
                {
                    alarms = alarms.Where(a => a.Time >= alarmSampleQuery.StartTime.Value);
                }

                if (alarmSampleQuery.EndTime.HasValue)
                {
                    alarms = alarms.Where(a => a.Time <= alarmSampleQuery.EndTime.Value);
                }

                return alarms.OrderByDescending(a => a.Time).ToList();
            }
        }

        public void Acknowledge(AlarmSample alarmSample, string userName)
        {
            ValidationHelper.IsNotNull(alarmSample, nameof(alarmSample));

            lock (Sync)
            {
                alarmSample.AcknowledgedBy = userName;
                alarmSample.AcknowledgedTime = DateTime.UtcNow;
            }
        }
    }
}
