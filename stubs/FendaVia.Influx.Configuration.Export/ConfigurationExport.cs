// Stand-in for the platform's configuration export: one export per entity class of the store,
// written in the entities-file format (the format the configuration import reads).
using System.Text;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Configuration.Export
{
    public class ConfigurationExportInfo
    {
        // The entity class name.
        public string Name { get; set; }

        // Number of entities of that class.
        public int Count { get; set; }
    }

    public class ConfigurationExportQuery
    {
        // Names of the exports chosen among the available ones; none chosen exports everything.
        public List<string> Names { get; set; } = new List<string>();
    }

    public interface IConfigurationExportManager
    {
        IEnumerable<ConfigurationExportInfo> GetAvailableExports();

        AsyncFileProcessorResult DownloadExportsResult(ConfigurationExportQuery query);
    }

    public class ConfigurationExportManager : IConfigurationExportManager
    {
        private readonly InMemoryEntityStore entityStore;

        public ConfigurationExportManager(InMemoryEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        public IEnumerable<ConfigurationExportInfo> GetAvailableExports()
        {
            return entityStore.Entities
                .GroupBy(e => e.GetType().Name)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new ConfigurationExportInfo { Name = g.Key, Count = g.Count() })
                .ToList();
        }

        public AsyncFileProcessorResult DownloadExportsResult(ConfigurationExportQuery query)
        {
            var names = query?.Names?.Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
            var unknown = names.Where(n => !entityStore.Entities.Any(e => e.GetType().Name == n)).ToList();
            if (unknown.Count > 0)
            {
                throw new ArgumentException($"Unknown configuration export: {string.Join(", ", unknown)}.", nameof(query));
            }

            var entities = entityStore.Entities.Where(e => names.Count == 0 || names.Contains(e.GetType().Name)).ToList();
            var content = new UTF8Encoding(false).GetBytes(entityStore.WriteEntities(entities));
            return new AsyncFileProcessorResult(
                fileName: $"configuration_{DateTime.UtcNow:yyyy-MM-dd_HHmmss}.json",
                mimeType: "application/json",
                content: content);
        }
    }
}
