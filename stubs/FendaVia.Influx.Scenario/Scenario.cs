// Stand-in for the platform's scenario view service contract and its empty scenario configuration. Adapting views
// and entity details to simulation scenarios is the platform's scenario engine, which is not rebuilt.
using FendaVia.Influx.Client;

namespace FendaVia.Influx.Scenario
{
    public class DashboardScenarioConfiguration
    {
    }

    public interface IScenarioViewService
    {
        DashboardScenarioConfiguration GetDashboardScenarioConfiguration(string content);

        Task<string> AdaptContentAsync(string content, int[] simulationIds);

        Task AdaptEntityDetailsAsync(EntityDetails details, int[] simulationIds);
    }

}
