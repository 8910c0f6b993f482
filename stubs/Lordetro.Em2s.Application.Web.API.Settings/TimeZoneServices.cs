// Stand-in for the platform's application time-zone settings: the IANA time zone is the host
// setting "TimeZone" (UTC when not set), and the client time-zone service resolves it.
using Microsoft.Extensions.Configuration;

namespace Lordetro.Em2s.Application.Web.API.Settings
{
    public class TimeZoneSettings
    {
        internal TimeZoneSettings(string ianaTimeZone)
        {
            IanaTimeZone = ianaTimeZone;
        }

        public string IanaTimeZone { get; }
    }

    public interface IApplicationSettingsService
    {
        TimeZoneSettings GetTimeZone();
    }

    public interface IClientTimeZoneService
    {
        TimeZoneInfo GetWindowsTimeZoneInfoOrLocal(string ianaTimeZone);
    }

    public class ApplicationSettingsService : IApplicationSettingsService
    {
        public const string TimeZoneKey = "TimeZone";
        private const string DefaultTimeZone = "UTC";

        private readonly IConfiguration configuration;

        public ApplicationSettingsService(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public TimeZoneSettings GetTimeZone()
        {
            var value = configuration?[TimeZoneKey];
            return new TimeZoneSettings(string.IsNullOrWhiteSpace(value) ? DefaultTimeZone : value.Trim());
        }
    }

    public class ClientTimeZoneService : IClientTimeZoneService
    {
        public ClientTimeZoneService()
        {
        }

        // The zone with that IANA id (or its Windows equivalent); the local zone when the id is blank or unknown.
        public TimeZoneInfo GetWindowsTimeZoneInfoOrLocal(string ianaTimeZone)
        {
            if (string.IsNullOrWhiteSpace(ianaTimeZone))
            {
                return TimeZoneInfo.Local;
            }

            if (TryFind(ianaTimeZone.Trim(), out var zone))
            {
                return zone;
            }

            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(ianaTimeZone.Trim(), out var windowsId) && TryFind(windowsId, out zone))
            {
                return zone;
            }

            return TimeZoneInfo.Local;
        }

        private static bool TryFind(string id, out TimeZoneInfo zone)
        {
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(id);
                return true;
            }
            catch (Exception e) when (e is TimeZoneNotFoundException || e is InvalidTimeZoneException)
            {
                zone = null;
                return false;
            }
        }
    }
}
