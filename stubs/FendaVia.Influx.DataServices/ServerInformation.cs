// Stand-in for the platform's server information and its data purge settings (a store singleton).
using System.Reflection;
using System.Runtime.InteropServices;
using FendaVia.Em2s;

namespace FendaVia.Influx.DataServices
{
    public class PurgeStrategy : EntityBase
    {
        public bool Enabled { get; set; }

        // Number of days kept; null keeps everything.
        public int? ObservedDataRetentionDays { get; set; }

        public int? ForecastDataRetentionDays { get; set; }

        public int? EventsRetentionDays { get; set; }
    }

    public class ServerInformation
    {
        public DateTime ServerTime { get; set; }

        public string MachineName { get; set; }

        public string Version { get; set; }

        public string Framework { get; set; }

        public string OperatingSystem { get; set; }

        public bool PurgeEnabled { get; set; }

        public int? ObservedDataRetentionDays { get; set; }

        public int? ForecastDataRetentionDays { get; set; }

        public int? EventsRetentionDays { get; set; }

        // The server's state now; without a purge strategy nothing is purged.
        public static ServerInformation GetCurrentState(PurgeStrategy purgeStrategy)
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(ServerInformation).Assembly;
            return new ServerInformation
            {
                ServerTime = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? assembly.GetName().Version?.ToString(),
                Framework = RuntimeInformation.FrameworkDescription,
                OperatingSystem = RuntimeInformation.OSDescription,
                PurgeEnabled = purgeStrategy?.Enabled ?? false,
                ObservedDataRetentionDays = purgeStrategy?.ObservedDataRetentionDays,
                ForecastDataRetentionDays = purgeStrategy?.ForecastDataRetentionDays,
                EventsRetentionDays = purgeStrategy?.EventsRetentionDays
            };
        }
    }
}
