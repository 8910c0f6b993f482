// Stand-in for the platform's configuration instance service: re-saves the descendants of an
// entity into the entity store.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Configuration
{
    public interface IConfigurationInstanceService
    {
        void ResaveAllChildEntities(Guid entityId);
    }

    public class ConfigurationInstanceService : IConfigurationInstanceService
    {
        private readonly InMemoryEntityStore entityStore;

        public ConfigurationInstanceService(InMemoryEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // Every entity below the given one (children, their children, ...) is saved again.
        public void ResaveAllChildEntities(Guid entityId)
        {
            var entity = entityStore.GetEntityIfExists(entityId)
                ?? throw new ArgumentException($"No entity has the id {entityId}.", nameof(entityId));

            var seen = new HashSet<Guid> { entity.Id };
            var pending = new Queue<EntityBase>();
            pending.Enqueue(entity);
            var descendants = new List<EntityBase>();
            while (pending.Count > 0)
            {
                foreach (var child in entityStore.GetChildren<EntityBase>(pending.Dequeue()).ToList())
                {
                    if (seen.Add(child.Id))
                    {
                        descendants.Add(child);
                        pending.Enqueue(child);
                    }
                }
            }

            foreach (var descendant in descendants)
            {
                entityStore.Add(descendant);
            }
        }
    }
}
