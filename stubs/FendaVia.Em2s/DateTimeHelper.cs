// Stand-in for the platform's date/time helpers and the time interval value.
namespace FendaVia.Em2s
{
    public static class DateTimeHelper
    {
        public static DateTime UtcNowInSeconds => TruncateToSeconds(DateTime.UtcNow);

        public static DateTime UtcMinValue => DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        public static DateTime RoundToSeconds(DateTime time)
        {
            return Round(time, TimeSpan.FromSeconds(1));
        }

        public static DateTime RoundToBeginningOfDay(this DateTime time)
        {
            return time.Date;
        }

        // Rounds to the nearest multiple of step (halves go up); a zero or negative step returns the time unchanged.
        public static DateTime Round(this DateTime time, TimeSpan step)
        {
            if (step <= TimeSpan.Zero)
            {
                return time;
            }

            var ticks = (time.Ticks + step.Ticks / 2) / step.Ticks * step.Ticks;
            return ticks > DateTime.MaxValue.Ticks ? time : new DateTime(ticks, time.Kind);
        }

        private static DateTime TruncateToSeconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }
    }

    public class IntervalTime
    {
        public IntervalTime(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }

        public DateTime End { get; }
    }
}
