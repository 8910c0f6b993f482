// Stand-in for the platform's offline simulation settings: the offline simulation URL is a host setting
// ("OfflineSimulationUrl", none by default), and the host never runs a simulated (offline) context.
using Lordetro.Em2s.Application.Web;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationConfigurationManager
    {
        string GetOfflineSimulationUrl();
    }

    public class OfflineSimulationConfigurationManager : IOfflineSimulationConfigurationManager
    {
        internal const string SettingName = "OfflineSimulationUrl";

        private readonly IConfiguration configuration;

        public OfflineSimulationConfigurationManager(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string GetOfflineSimulationUrl()
        {
            var url = configuration?[SettingName];
            return string.IsNullOrWhiteSpace(url) ? null : url;
        }
    }

    public static class OfflineApplicationExtensions
    {
        public static bool IsSimulatedContext(ApplicationPipelineConfigurationContext context)
        {
            return false;
        }
    }
}
