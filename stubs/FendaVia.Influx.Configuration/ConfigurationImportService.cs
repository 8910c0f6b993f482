// Stand-in for the platform's configuration import: a file in the entities-file format is read
// and staged (start/update), then its entities are added to the entity store (validate).
using System.Text;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Configuration
{
    public interface IConfigurationImportService
    {
        void Initialize(string profileName);

        string StartImport(byte[] content);

        string StartUpdate(Guid entityTargetId, byte[] content);

        void ValidateImport();
    }

    // Keeps the staged import between the requests of one workflow, so it is one instance.
    public class ConfigurationImportService : IConfigurationImportService
    {
        private readonly object gate = new object();
        private readonly InMemoryEntityStore entityStore;
        private string profileName;
        private List<EntityBase> staged;

        public ConfigurationImportService(InMemoryEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // Starts a new workflow: any staged import is dropped.
        public void Initialize(string profileName)
        {
            lock (gate)
            {
                this.profileName = profileName;
                staged = null;
            }
        }

        // Stages the entities of the file; an entity whose id is already in the store will replace it.
        public string StartImport(byte[] content)
        {
            var entities = Read(content);
            lock (gate)
            {
                staged = entities;
                return Describe("import", entities);
            }
        }

        // Stages the entities of the file for the target entity: one with the target's id replaces it,
        // and those without a parent are placed under the target. No content stages nothing.
        public string StartUpdate(Guid entityTargetId, byte[] content)
        {
            var target = entityStore.GetEntityIfExists(entityTargetId)
                ?? throw new ArgumentException($"No entity has the id {entityTargetId}.", nameof(entityTargetId));

            var entities = content == null || content.Length == 0 ? new List<EntityBase>() : Read(content);
            foreach (var entity in entities.Where(e => e.Parent == null && e.Id != target.Id))
            {
                entity.Parent = entities.FirstOrDefault(e => e.Id == target.Id) ?? target;
            }

            lock (gate)
            {
                staged = entities;
                return Describe($"update of '{target.Name}'", entities);
            }
        }

        // Adds the staged entities to the store and ends the workflow.
        public void ValidateImport()
        {
            List<EntityBase> entities;
            lock (gate)
            {
                entities = staged ?? throw new InvalidOperationException("No import or update was started.");
                staged = null;
            }

            foreach (var entity in entities)
            {
                entityStore.Add(entity);
            }
        }

        private List<EntityBase> Read(byte[] content)
        {
            if (content == null || content.Length == 0)
            {
                throw new ArgumentException("The import file is empty.", nameof(content));
            }

            var json = new UTF8Encoding(false).GetString(content).TrimStart('\uFEFF');
            return entityStore.ReadEntities(json).ToList();
        }

        // E.g. "Import (profile 'Default'): 3 entities (2 new, 1 replaced): RainArea 2, Station 1".
        private string Describe(string action, IReadOnlyCollection<EntityBase> entities)
        {
            var replaced = entities.Count(e => entityStore.GetEntityIfExists(e.Id) != null);
            var types = string.Join(", ", entities
                .GroupBy(e => e.GetType().Name)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"{g.Key} {g.Count()}"));
            var profile = string.IsNullOrEmpty(profileName) ? string.Empty : $" (profile '{profileName}')";
            var text = $"{char.ToUpperInvariant(action[0])}{action.Substring(1)}{profile}: {entities.Count} entities ({entities.Count - replaced} new, {replaced} replaced)";
            return types.Length == 0 ? text : $"{text}: {types}";
        }
    }
}
