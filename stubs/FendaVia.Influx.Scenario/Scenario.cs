// Stand-in for the platform's scenario view service. Adapting views and entity details to simulation
// scenarios is the platform's scenario engine, which is not rebuilt: this stand-in leaves the content as it is
// and gives an empty scenario configuration.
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

    public class PassThroughScenarioViewService : IScenarioViewService
    {
        public PassThroughScenarioViewService()
        {
        }

        public DashboardScenarioConfiguration GetDashboardScenarioConfiguration(string content)
        {
            return new DashboardScenarioConfiguration();
        }

        public Task<string> AdaptContentAsync(string content, int[] simulationIds)
        {
            return Task.FromResult(content);
        }

        public Task AdaptEntityDetailsAsync(EntityDetails details, int[] simulationIds)
        {
            return Task.CompletedTask;
        }
    }
}
