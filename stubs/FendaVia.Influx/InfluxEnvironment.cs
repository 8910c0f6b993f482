// Stand-in for the platform's environment: folder and mode values the host sets once at start (Configure), read by
// the module and the stand-ins.
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx
{
    public static class InfluxEnvironment
    {
        // The folder holding the entities file, the client files and the views (<executable folder>/data until the
        // host configures it).
        public static string DataDirectory { get; private set; } = Path.Combine(AppContext.BaseDirectory, "data");

        public static string TempDirectory { get; private set; } = Path.GetTempPath();

        public static string ExecutingDirectory { get; private set; } = AppContext.BaseDirectory;

        public static ApplicationInstanceMode InstanceMode { get; private set; } = ApplicationInstanceMode.Web;

        // Milliseconds since the system started.
        public static long TickCount => Environment.TickCount64;

        public static InfluxApplicationConfiguration ApplicationConfiguration { get; private set; } = new InfluxApplicationConfiguration();

        // Called by the host before it builds its services. A null argument keeps the current value; the temp folder
        // is created when missing.
        public static void Configure(
            string dataDirectory,
            string tempDirectory = null,
            string executingDirectory = null,
            ApplicationInstanceMode instanceMode = ApplicationInstanceMode.Web,
            InfluxApplicationConfiguration applicationConfiguration = null)
        {
            if (!string.IsNullOrWhiteSpace(dataDirectory))
            {
                DataDirectory = Path.GetFullPath(dataDirectory);
            }

            if (!string.IsNullOrWhiteSpace(tempDirectory))
            {
                TempDirectory = Path.GetFullPath(tempDirectory);
                Directory.CreateDirectory(TempDirectory);
            }

            if (!string.IsNullOrWhiteSpace(executingDirectory))
            {
                ExecutingDirectory = Path.GetFullPath(executingDirectory);
            }

            InstanceMode = instanceMode;
            if (applicationConfiguration != null)
            {
                ApplicationConfiguration = applicationConfiguration;
            }
        }
    }
}
