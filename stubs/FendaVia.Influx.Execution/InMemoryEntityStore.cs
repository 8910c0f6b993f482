// Stand-in for the platform's entity store: one in-memory store holding every entity (one instance per id),
// filled at start from <DataDirectory>/entities.json and changed by the jobs that add or remove entities.
// Services are resolved from the host's container (the current request's scope when there is one).
using FendaVia.Em2s;
using Microsoft.AspNetCore.Http;

namespace FendaVia.Influx.Execution
{
    public class InMemoryEntityStore : IExecutionEntityStore
    {
        private const string EntitiesFileName = "entities.json";

        private readonly System.IServiceProvider services;
        private readonly object sync = new object();
        private readonly List<EntityBase> entities = new List<EntityBase>();
        private readonly Dictionary<Guid, EntityBase> entitiesById = new Dictionary<Guid, EntityBase>();

        // Loads the entities file of InfluxEnvironment.DataDirectory when there is one.
        public InMemoryEntityStore(System.IServiceProvider services)
        {
            this.services = services;
            AddRange(LoadEntitiesFile(InfluxEnvironment.DataDirectory));
        }

        // A snapshot of the stored entities, in the order they were added.
        public IReadOnlyCollection<EntityBase> Entities
        {
            get
            {
                lock (sync)
                {
                    return entities.ToArray();
                }
            }
        }

        // Reads entities in the entities file format: a JSON array of objects, each naming its class with "$type";
        // entity-typed properties (Parent, entity references and collections of them) hold the referenced entity's
        // id (an inline object is read as an entity of its own). References are resolved among the read entities,
        // then among the stored ones; an unknown id is an error. Nothing is added to the store.
        public IReadOnlyList<EntityBase> ReadEntities(string json)
        {
            return EntityJsonFormat.Read(json, GetEntityIfExists);
        }

        // The entities in the entities file format (what ReadEntities reads back): "$type" names each entity's class
        // and entity-typed properties hold ids.
        public string WriteEntities(IEnumerable<EntityBase> entities)
        {
            return EntityJsonFormat.Write(entities);
        }

        // The entities of <dataDirectory>/entities.json (references resolved among them); none when the folder or
        // the file does not exist.
        public static IReadOnlyList<EntityBase> LoadEntitiesFile(string dataDirectory)
        {
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                return Array.Empty<EntityBase>();
            }

            var path = Path.Combine(dataDirectory, EntitiesFileName);
            return File.Exists(path) ? EntityJsonFormat.Read(File.ReadAllText(path), null) : Array.Empty<EntityBase>();
        }

        // Null when no entity has the id (callers test for it, e.g. DataEditController); an entity of another type
        // is an error.
        public T GetEntity<T>(Guid id) where T : class
        {
            var entity = GetEntityIfExists(id);
            if (entity == null)
            {
                return null;
            }

            return entity as T ?? throw new ArgumentException($"The entity {id} is a {entity.GetType().Name}, not a {typeof(T).Name}.", nameof(id));
        }

        // Null when no entity has the id (GeographyController and DataController test the result with is/as).
        public EntityBase GetEntity(Guid id)
        {
            return GetEntityIfExists(id);
        }

        public EntityBase GetEntityIfExists(Guid id)
        {
            lock (sync)
            {
                return entitiesById.TryGetValue(id, out var entity) ? entity : null;
            }
        }

        public T TryGetEntity<T>(Guid id) where T : class
        {
            return GetEntityIfExists(id) as T;
        }

        // The first stored entity of that type. When there is none and T is a concrete entity class, a default one
        // is created and stored, so settings singletons always exist.
        public T GetSingleton<T>() where T : class
        {
            lock (sync)
            {
                var existing = entities.OfType<T>().FirstOrDefault();
                if (existing != null || !typeof(EntityBase).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract)
                {
                    return existing;
                }

                var created = (EntityBase)Activator.CreateInstance(typeof(T), true);
                created.Name ??= typeof(T).Name;
                AddLocked(created);
                return (T)(object)created;
            }
        }

        public IEnumerable<T> GetEntities<T>() where T : class
        {
            return Entities.OfType<T>();
        }

        // The entities whose Parent is the given entity (compared by id).
        public IEnumerable<T> GetChildren<T>(IEntityBase parent)
        {
            if (parent == null)
            {
                return Enumerable.Empty<T>();
            }

            return Entities.Where(e => e.Parent != null && e.Parent.Id == parent.Id).OfType<T>();
        }

        public T GetService<T>()
        {
            var accessor = services?.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
            var provider = accessor?.HttpContext?.RequestServices ?? services;
            return provider == null ? default : (T)provider.GetService(typeof(T));
        }

        // Adds an entity. An entity stored with the same id is replaced (same place in the store order), and the
        // stored entities whose Parent was the replaced instance get the new one.
        public void Add(EntityBase entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            lock (sync)
            {
                if (!entitiesById.TryGetValue(entity.Id, out var replaced))
                {
                    AddLocked(entity);
                    return;
                }

                entitiesById[entity.Id] = entity;
                entities[entities.IndexOf(replaced)] = entity;
                foreach (var child in entities.Where(e => ReferenceEquals(e.Parent, replaced)))
                {
                    child.Parent = entity;
                }
            }
        }

        // Adds entities; none is added when one of them is null or has an id already in use.
        public void AddRange(IEnumerable<EntityBase> newEntities)
        {
            var list = newEntities?.ToList() ?? throw new ArgumentNullException(nameof(newEntities));
            lock (sync)
            {
                var ids = new HashSet<Guid>();
                foreach (var entity in list)
                {
                    if (entity == null)
                    {
                        throw new ArgumentException("An entity is null.", nameof(newEntities));
                    }

                    if (entitiesById.ContainsKey(entity.Id) || !ids.Add(entity.Id))
                    {
                        throw new ArgumentException($"The id {entity.Id} is already in use.", nameof(newEntities));
                    }
                }

                list.ForEach(AddLocked);
            }
        }

        private void AddLocked(EntityBase entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (!entitiesById.TryAdd(entity.Id, entity))
            {
                throw new ArgumentException($"The id {entity.Id} is already in use.", nameof(entity));
            }

            entities.Add(entity);
        }
    }
}
