// Stand-in for the platform's service contracts (service lifecycle, typed service lookup, local time) and the
// local-time service.
namespace FendaVia.Em2s
{
    public interface IService
    {
        void Start();

        void Stop();
    }

    public interface IServiceProvider
    {
        T GetService<T>();
    }

    public interface ITimeService
    {
        DateTime ConvertTimeToLocal(DateTime utcTime);
    }

    // Converts with the server's local time zone.
    public class TimeService : ITimeService
    {
        public DateTime ConvertTimeToLocal(DateTime utcTime)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);
        }
    }
}
