// Stand-in for the platform's compute periods: a period cut into consecutive intervals of a fixed span (days),
// built in local time and then converted to UTC.
using FendaVia.Em2s;

namespace FendaVia.Influx
{
    public enum InfluxPeriodSpanUnit
    {
        Day,
    }

    public class InfluxPeriodSpan
    {
        private readonly int count;
        private readonly InfluxPeriodSpanUnit unit;

        public InfluxPeriodSpan(int count, InfluxPeriodSpanUnit unit)
        {
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "A period span must be at least one unit long.");
            }

            this.count = count;
            this.unit = unit;
        }

        // The start of the unit that contains the time (local midnight for days).
        internal DateTime Floor(DateTime time)
        {
            return time.Date;
        }

        internal DateTime AddTo(DateTime time)
        {
            return unit switch
            {
                InfluxPeriodSpanUnit.Day => time.AddDays(count),
                _ => throw new NotSupportedException($"The span unit {unit} is not supported."),
            };
        }
    }

    // Intervals are equal when their bounds are equal.
    public class InfluxPeriodInterval : IEquatable<InfluxPeriodInterval>
    {
        public InfluxPeriodInterval(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }

        public bool Equals(InfluxPeriodInterval other)
        {
            return other is not null && StartTime == other.StartTime && EndTime == other.EndTime;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InfluxPeriodInterval);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StartTime, EndTime);
        }

        public override string ToString()
        {
            return $"[{StartTime:o}, {EndTime:o})";
        }
    }

    public class ComputePeriod
    {
        private ComputePeriod(InfluxPeriodInterval[] intervals)
        {
            Intervals = intervals;
        }

        public InfluxPeriodInterval[] Intervals { get; }

        // Consecutive intervals of one span, the first starting at the start of the unit (local midnight) that
        // contains localStart, added while they start before localEnd.
        public static ComputePeriod CreateFullIntervals(DateTime localStart, DateTime localEnd, InfluxPeriodSpan span)
        {
            if (span == null)
            {
                throw new ArgumentNullException(nameof(span));
            }

            var intervals = new List<InfluxPeriodInterval>();
            for (var start = span.Floor(localStart); start < localEnd; start = span.AddTo(start))
            {
                intervals.Add(new InfluxPeriodInterval(start, span.AddTo(start)));
            }

            return new ComputePeriod(intervals.ToArray());
        }

        // Every bound converted from local time to UTC (Kind Utc). The time service only converts UTC to local, so
        // the offset at each bound is found from it: u = local - offset(u), refined once so that a bound next to a
        // daylight saving change gets the offset of its own side.
        public ComputePeriod ToUniversalTime(ITimeService timeService)
        {
            if (timeService == null)
            {
                throw new ArgumentNullException(nameof(timeService));
            }

            return new ComputePeriod(Intervals
                .Select(i => new InfluxPeriodInterval(LocalToUtc(i.StartTime, timeService), LocalToUtc(i.EndTime, timeService)))
                .ToArray());
        }

        private static DateTime LocalToUtc(DateTime local, ITimeService timeService)
        {
            var utc = DateTime.SpecifyKind(local, DateTimeKind.Utc);
            for (var i = 0; i < 2; i++)
            {
                var offset = DateTime.SpecifyKind(timeService.ConvertTimeToLocal(utc), DateTimeKind.Utc) - utc;
                utc = DateTime.SpecifyKind(local, DateTimeKind.Utc) - offset;
            }

            return utc;
        }
    }
}
