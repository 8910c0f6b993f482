// Stand-in for the platform's model execution history: the executions are records (ExecutionRecords.
// ModelExecutions) that the model engine (not rebuilt) would write; the repository filters them and returns copies.
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Execution
{
    public class ModelExecutionHistoryCriteria
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool LoadAllSimulations { get; set; }

        public bool DisplayOnlyModelsVisibleToUser { get; set; }
    }

    public class ModelExecutionInformation
    {
        public long Id { get; set; }

        public string Messages { get; set; }

        public string Errors { get; set; }

        public bool Forecast { get; set; }

        public DateTime? ForecastTime { get; set; }

        public string Name { get; set; }

        public bool Hindcast { get; set; }

        public Guid ModelId { get; set; }

        public string ModelName { get; set; }

        // The scenario (simulation) the model ran in; empty for the base simulation.
        public string Scenario { get; set; }

        public DateTime? SystemEndTime { get; set; }

        public DateTime? SystemStartTime { get; set; }

        public bool UseFileStorage { get; set; }

        public string RunDirectory { get; set; }

        public bool IsInError()
        {
            return !string.IsNullOrWhiteSpace(Errors);
        }

        // A relative RunDirectory is taken as below the data directory.
        internal ModelExecutionInformation Copy()
        {
            var copy = (ModelExecutionInformation)MemberwiseClone();
            copy.RunDirectory = string.IsNullOrEmpty(RunDirectory) ? RunDirectory : Path.Combine(InfluxEnvironment.DataDirectory, RunDirectory);
            return copy;
        }
    }

    public interface IModelExecutionRepository
    {
        ModelExecutionInformation[] GetModelExecutionHistory(ModelExecutionHistoryCriteria modelExecutionHistoryCriteria);

        ModelExecutionInformation GetModelExecutionFromId(long id);
    }

    public class InMemoryModelExecutionRepository : IModelExecutionRepository
    {
        private readonly IExecutionEntityStore store;
        private readonly IAuthorizationChecker authorizationChecker;

        public InMemoryModelExecutionRepository(IExecutionEntityStore store, IAuthorizationChecker authorizationChecker)
        {
            this.store = store;
            this.authorizationChecker = authorizationChecker;
        }

        // Copies of the executions that ran during [StartTime, EndTime] (start = SystemStartTime, else ForecastTime;
        // a running one has no end), newest first; only base-simulation runs (no scenario) unless LoadAllSimulations;
        // only models the user may view (ViewData on the model) when DisplayOnlyModelsVisibleToUser.
        public ModelExecutionInformation[] GetModelExecutionHistory(ModelExecutionHistoryCriteria modelExecutionHistoryCriteria)
        {
            if (modelExecutionHistoryCriteria == null)
            {
                throw new ArgumentNullException(nameof(modelExecutionHistoryCriteria));
            }

            var criteria = modelExecutionHistoryCriteria;
            return GetExecutions()
                .Where(e => (e.SystemStartTime ?? e.ForecastTime ?? DateTime.MinValue) <= criteria.EndTime
                    && (e.SystemEndTime ?? DateTime.MaxValue) >= criteria.StartTime)
                .Where(e => criteria.LoadAllSimulations || string.IsNullOrEmpty(e.Scenario))
                .Where(e => !criteria.DisplayOnlyModelsVisibleToUser
                    || authorizationChecker.IsGrantedAsync(PlatformHierarchicalPermissions.ViewData, e.ModelId).GetAwaiter().GetResult())
                .OrderByDescending(e => e.SystemStartTime ?? e.ForecastTime)
                .Select(e => e.Copy())
                .ToArray();
        }

        // A copy of the execution with that id; null when there is none.
        public ModelExecutionInformation GetModelExecutionFromId(long id)
        {
            return GetExecutions().FirstOrDefault(e => e.Id == id)?.Copy();
        }

        private List<ModelExecutionInformation> GetExecutions()
        {
            var records = store.GetEntities<ExecutionRecords>().FirstOrDefault();
            if (records == null)
            {
                return new List<ModelExecutionInformation>();
            }

            lock (records)
            {
                return (records.ModelExecutions ?? new List<ModelExecutionInformation>()).Where(e => e != null).ToList();
            }
        }
    }
}
