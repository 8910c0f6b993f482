// Stand-in for the platform's task manager: task runs are records (ExecutionRecords.Tasks). The task engine is not
// rebuilt: starting a task records a run with status Started, which stays so until the run is cancelled.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Execution
{
    public class TaskInformation
    {
        public int Id { get; set; }

        // The task (entity) the run belongs to.
        public Guid TaskId { get; set; }

        public string Name { get; set; }

        // Started or Cancelled.
        public string Status { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    // The options of a task run: whatever named values the task takes (kept as given).
    public class TaskServiceExecutionOptions
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }

    public interface ITaskManager
    {
        TaskInformation[] GetTasks();

        TaskServiceExecutionOptions GetTaskExecutionOptions(Guid id);

        void StartNewTask(Guid id, TaskServiceExecutionOptions taskServiceExecutionOptions);

        void CancelTask(int id);
    }

    public class InMemoryTaskManager : ITaskManager
    {
        internal const string Started = "Started";
        internal const string Cancelled = "Cancelled";

        private readonly IExecutionEntityStore store;

        public InMemoryTaskManager(IExecutionEntityStore store)
        {
            this.store = store;
        }

        public TaskInformation[] GetTasks()
        {
            var records = store.GetEntities<ExecutionRecords>().FirstOrDefault();
            if (records == null)
            {
                return Array.Empty<TaskInformation>();
            }

            lock (records)
            {
                return (records.Tasks ?? new List<TaskInformation>()).Where(t => t != null).ToArray();
            }
        }

        // The task's recorded options; empty options for a task entity that has none recorded.
        public TaskServiceExecutionOptions GetTaskExecutionOptions(Guid id)
        {
            var records = store.GetEntities<ExecutionRecords>().FirstOrDefault();
            if (records != null)
            {
                lock (records)
                {
                    if (records.TaskOptions != null && records.TaskOptions.TryGetValue(id, out var options) && options != null)
                    {
                        return options;
                    }
                }
            }

            EnsureTaskExists(id, records);
            return new TaskServiceExecutionOptions();
        }

        public void StartNewTask(Guid id, TaskServiceExecutionOptions taskServiceExecutionOptions)
        {
            var records = store.GetSingleton<ExecutionRecords>();
            EnsureTaskExists(id, records);
            lock (records)
            {
                records.Tasks ??= new List<TaskInformation>();
                records.TaskOptions ??= new Dictionary<Guid, TaskServiceExecutionOptions>();
                records.Tasks.Add(new TaskInformation
                {
                    Id = records.Tasks.Count == 0 ? 1 : records.Tasks.Max(t => t.Id) + 1,
                    TaskId = id,
                    Name = store.GetEntityIfExists(id)?.Name ?? id.ToString(),
                    Status = Started,
                    StartTime = DateTime.UtcNow,
                });
                records.TaskOptions[id] = taskServiceExecutionOptions ?? new TaskServiceExecutionOptions();
            }
        }

        public void CancelTask(int id)
        {
            var task = GetTasks().FirstOrDefault(t => t.Id == id)
                ?? throw new ArgumentException($"No task run has the id {id}.", nameof(id));
            lock (store.GetSingleton<ExecutionRecords>())
            {
                if (task.Status == Started)
                {
                    task.Status = Cancelled;
                    task.EndTime = DateTime.UtcNow;
                }
            }
        }

        // A task is an entity of the store, or a task whose options are recorded.
        private void EnsureTaskExists(Guid id, ExecutionRecords records)
        {
            var hasOptions = records?.TaskOptions?.ContainsKey(id) ?? false;
            if (!hasOptions && store.GetEntityIfExists(id) == null)
            {
                throw new ArgumentException($"No task has the id {id}.", nameof(id));
            }
        }
    }
}
