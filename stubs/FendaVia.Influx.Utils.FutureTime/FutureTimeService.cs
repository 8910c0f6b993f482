// Stand-in for the platform's future-time check: a time after the current UTC time is in the future.
namespace FendaVia.Influx.Utils.FutureTime
{
    public interface IFutureTimeService
    {
        bool IsFutureTime(DateTime time);
    }

    public class FutureTimeService : IFutureTimeService
    {
        public FutureTimeService()
        {
        }

        public bool IsFutureTime(DateTime time)
        {
            var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            return utc > DateTime.UtcNow;
        }
    }
}
