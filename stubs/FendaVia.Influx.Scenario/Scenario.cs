// Stand-in for the platform's scenario view service, its contract and its empty scenario configuration. Adapting views
// and entity details to simulation scenarios is the platform's scenario engine, which is not rebuilt: the stand-in
// gives the empty configuration for any view content and hands content and entity details back unchanged.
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

    public class ScenarioViewService : IScenarioViewService
    {
        public DashboardScenarioConfiguration GetDashboardScenarioConfiguration(string content) => new DashboardScenarioConfiguration();

        public Task<string> AdaptContentAsync(string content, int[] simulationIds) => Task.FromResult(content);

        public Task AdaptEntityDetailsAsync(EntityDetails details, int[] simulationIds) => Task.CompletedTask;
    }
}
