// Stand-in for the platform's simulation helpers: the default (base) simulation, the user simulation status,
// and the simulation summary sent to the client.
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Simulation
{
    public enum InfluxUserSimulationStatus
    {
        Ready,
        Updating
    }

    public interface ISimulationManager
    {
        InfluxSimulation GetDefault();
    }

    // The default simulation is the stored Base simulation; without one, a Base simulation with id 0.
    public class SimulationManager : ISimulationManager
    {
        private readonly IInfluxSimulationManager influxSimulationManager;
        private readonly InfluxSimulation fallback = new InfluxSimulation { Id = 0, SimulationType = InfluxSimulationType.Base };

        public SimulationManager(IInfluxSimulationManager influxSimulationManager)
        {
            this.influxSimulationManager = influxSimulationManager;
        }

        public InfluxSimulation GetDefault()
        {
            var simulations = influxSimulationManager?.GetSimulations() ?? Enumerable.Empty<InfluxSimulation>();
            return simulations.FirstOrDefault(s => s != null && s.SimulationType == InfluxSimulationType.Base) ?? fallback;
        }
    }

    public class SimulationInfo
    {
        public SimulationInfo(InfluxSimulation simulation)
        {
            if (simulation == null)
            {
                throw new ArgumentNullException(nameof(simulation));
            }

            Id = simulation.Id;
        }

        public int Id { get; }

        public Guid EntityId { get; set; }
    }
}
