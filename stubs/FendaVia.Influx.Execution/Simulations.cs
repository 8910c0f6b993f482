// Stand-in for the platform's execution context and simulations: the current execution simulation (online unless
// the records say otherwise), the stored simulations, and the ambient (async-flowing) simulation of a query.
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Simulation;
using Newtonsoft.Json;

namespace FendaVia.Influx.Execution
{
    public enum InfluxSimulationType
    {
        Base,
        MultiPeriod,
    }

    public class InfluxExecutionSimulation
    {
        [JsonProperty]
        public bool IsOnline { get; private set; } = true;

        [JsonProperty]
        public DateTime StartTime { get; private set; }

        [JsonProperty]
        public DateTime EndTime { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }
    }

    public class InfluxSimulation
    {
        public int Id { get; set; }

        public TimeSeriesDataContainer TimeSeriesDataContainer { get; set; }

        public InfluxSimulationType SimulationType { get; set; }

        public bool IsAlwaysDisplayed { get; set; }

        public IEnumerable<Guid> MultiScenarioIds { get; set; } = new List<Guid>();

        // Set through IInfluxSimulationManager.SetSimulationStatus.
        public InfluxUserSimulationStatus Status { get; set; }
    }

    public interface IInfluxContext
    {
        ITaskManager TaskManager { get; }

        InfluxExecutionSimulation Simulation { get; }
    }

    public interface IInfluxSimulationManager
    {
        InfluxSimulation GetSimulationFromCurrentContext();

        void SetSimulationStatus(int simulationId, InfluxUserSimulationStatus status);

        IEnumerable<InfluxSimulation> GetSimulations();
    }

    public class InMemoryInfluxContext : IInfluxContext
    {
        private static readonly InfluxExecutionSimulation Online = new InfluxExecutionSimulation();
        private readonly IExecutionEntityStore store;

        public InMemoryInfluxContext(ITaskManager taskManager, IExecutionEntityStore store)
        {
            TaskManager = taskManager;
            this.store = store;
        }

        public ITaskManager TaskManager { get; }

        public InfluxExecutionSimulation Simulation => store.GetEntities<ExecutionRecords>().FirstOrDefault()?.Simulation ?? Online;
    }

    public class InMemorySimulationManager : IInfluxSimulationManager
    {
        private readonly IExecutionEntityStore store;

        public InMemorySimulationManager(IExecutionEntityStore store)
        {
            this.store = store;
        }

        // The stored simulation whose id is the ambient simulation id; null when none is set or none matches.
        public InfluxSimulation GetSimulationFromCurrentContext()
        {
            var simulationId = InfluxAsyncQueryOptions.SimulationId;
            return simulationId.HasValue ? GetSimulations().FirstOrDefault(s => s.Id == simulationId.Value) : null;
        }

        public void SetSimulationStatus(int simulationId, InfluxUserSimulationStatus status)
        {
            var simulation = GetSimulations().FirstOrDefault(s => s.Id == simulationId)
                ?? throw new ArgumentException($"No simulation has the id {simulationId}.", nameof(simulationId));
            simulation.Status = status;
        }

        public IEnumerable<InfluxSimulation> GetSimulations()
        {
            var records = store.GetEntities<ExecutionRecords>().FirstOrDefault();
            if (records == null)
            {
                return new List<InfluxSimulation>();
            }

            lock (records)
            {
                return (records.Simulations ?? new List<InfluxSimulation>()).Where(s => s != null).ToList();
            }
        }
    }

    // The simulation a query runs in, flowing with the async context; Capture restores the current one when disposed.
    public static class InfluxAsyncQueryOptions
    {
        private static readonly AsyncLocal<int?> CurrentSimulationId = new AsyncLocal<int?>();

        public static int? SimulationId => CurrentSimulationId.Value;

        public static IDisposable Capture()
        {
            return new Restorer(CurrentSimulationId.Value);
        }

        public static void SetSimulation(int? simulationId)
        {
            CurrentSimulationId.Value = simulationId;
        }

        private sealed class Restorer : IDisposable
        {
            private readonly int? captured;

            public Restorer(int? captured)
            {
                this.captured = captured;
            }

            public void Dispose()
            {
                CurrentSimulationId.Value = captured;
            }
        }
    }

    // The platform caches query results while a scope is open; the in-memory stores need no cache, so the scope
    // does nothing.
    public static class InfluxAsyncCacheOptions
    {
        public static IDisposable EnableCache()
        {
            return new NoCacheScope();
        }

        private sealed class NoCacheScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
