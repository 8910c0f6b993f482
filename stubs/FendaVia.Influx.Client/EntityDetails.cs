// Stand-in for the platform's entity panel model: composition context, details with sections, tooltip lines.
using FendaVia.Influx.Execution;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    // What an entity panel is built from: the entity, the time looked at and the store.
    public class ClientCompositionContext
    {
        public ClientCompositionContext(InfluxEntity influxEntity, TimeContext timeContext, IExecutionEntityStore executionEntityStore)
        {
            this.Entity = influxEntity;
            this.TimeContext = timeContext ?? new TimeContext();
            this.EntityStore = executionEntityStore;
        }

        public InfluxEntity Entity { get; }

        public TimeContext TimeContext { get; }

        [JsonIgnore]
        public IExecutionEntityStore EntityStore { get; }
    }

    public class EntityDetails
    {
        private readonly List<EntityDetailsSection> sections = new List<EntityDetailsSection>();

        public EntityDetails(ClientCompositionContext clientCompositionContext)
        {
            this.EntityId = clientCompositionContext?.Entity?.Id ?? Guid.Empty;
            this.Title = clientCompositionContext?.Entity?.Name;
        }

        [JsonProperty]
        public Guid EntityId { get; private set; }

        [JsonProperty]
        public string Title { get; private set; }

        public IEnumerable<EntityDetailsSection> Sections => this.sections;

        // Inserts a section at the index (clamped to the current count) and returns it.
        public EntityDetailsSection CreateNewSection(string title, int index)
        {
            var section = new EntityDetailsSection { Title = title };
            this.sections.Insert(Math.Clamp(index, 0, this.sections.Count), section);
            return section;
        }
    }

    public class EntityDetailsSection
    {
        public string Title { get; set; }

        public object Content { get; set; }

        public Chart CreateChart()
        {
            var chart = new Chart();
            this.Content = chart;
            return chart;
        }
    }

    // One line of an entity tooltip or label.
    public class TooltipData
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
