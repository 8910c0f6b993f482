// Stand-in for the platform's client time context (the time a browser view looks at), bound from request bodies.

namespace FendaVia.Influx.Client
{
    public class TimeContext
    {
        private DateTime? time;
        private DateTime? queryTime;

        // The displayed time; when the client sent only a query time it is that one, and with neither it is now.
        public DateTime Time
        {
            get => this.time ?? this.queryTime ?? DateTime.UtcNow;
            set => this.time = value;
        }

        // The time data is read at: as sent, otherwise now for "most recent values", otherwise Time.
        public DateTime QueryTime
        {
            get => this.queryTime ?? (this.UseMostRecentValues ? DateTime.UtcNow : this.Time);
            set => this.queryTime = value;
        }

        public bool UseMostRecentValues { get; set; }

        public bool FilterDataWithArrivalTime { get; set; }

        public DateTime? SnapshotTime { get; set; }
    }
}
