// Stand-in for the records that the platform's execution engines produce (simulations, model executions, task
// runs). The engines are not rebuilt: the records come from the entities file, in one ExecutionRecords entity, and
// change only where a job of the module changes them (task start/cancel, simulation status).
using FendaVia.Em2s;

namespace FendaVia.Influx.Execution
{
    // One per store (read with GetSingleton; an empty one is created when the file has none).
    public class ExecutionRecords : EntityBase
    {
        // The execution's current simulation; null means online.
        public InfluxExecutionSimulation Simulation { get; set; }

        public List<InfluxSimulation> Simulations { get; set; } = new List<InfluxSimulation>();

        public List<ModelExecutionInformation> ModelExecutions { get; set; } = new List<ModelExecutionInformation>();

        // The options of each task (by task id): the configured ones, then the last ones a task was started with.
        public Dictionary<Guid, TaskServiceExecutionOptions> TaskOptions { get; set; } = new Dictionary<Guid, TaskServiceExecutionOptions>();

        public List<TaskInformation> Tasks { get; set; } = new List<TaskInformation>();
    }
}
