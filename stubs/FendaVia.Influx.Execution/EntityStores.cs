// Stand-in for the platform's entity store contracts: the store holds every configured entity and resolves the
// platform services (see InMemoryEntityStore).
using FendaVia.Em2s;

namespace FendaVia.Influx.Execution
{
    public interface IEntityStore : FendaVia.Em2s.IServiceProvider
    {
        IReadOnlyCollection<EntityBase> Entities { get; }

        T GetEntity<T>(Guid id) where T : class;

        T GetSingleton<T>() where T : class;

        IEnumerable<T> GetEntities<T>() where T : class;
    }

    public interface IExecutionEntityStore : IEntityStore
    {
        T TryGetEntity<T>(Guid id) where T : class;

        EntityBase GetEntity(Guid id);

        EntityBase GetEntityIfExists(Guid id);

        IEnumerable<T> GetChildren<T>(IEntityBase parent);
    }
}
