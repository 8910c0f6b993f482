// Part of the entity store stand-in: reads and writes the entities file format (Newtonsoft). Each object names its
// class with "$type" (limited to entity classes and the types they carry); entity-typed properties hold ids that
// are resolved once every object is read.
using System.Collections;
using System.Reflection;
using FendaVia.Em2s;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FendaVia.Influx.Execution
{
    internal sealed class EntityJsonFormat
    {
        private readonly List<Action<Func<Guid, EntityBase>>> fixUps = new List<Action<Func<Guid, EntityBase>>>();
        private readonly List<EntityBase> inlineEntities = new List<EntityBase>();

        public static IReadOnlyList<EntityBase> Read(string json, Func<Guid, EntityBase> resolveExisting)
        {
            var reader = new EntityJsonFormat();
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = EntityTypeBinder.Instance,
                MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                ContractResolver = new EntityContractResolver(reader),
            };
            // The file also carries the platform's records (events, indicators...): only entity objects are read here.
            var entityObjects = new JArray(JArray.Parse(json).OfType<JObject>().Where(IsEntityObject));
            var entities = (entityObjects.ToObject<List<EntityBase>>(JsonSerializer.Create(settings)) ?? new List<EntityBase>())
                .Where(e => e != null)
                .Concat(reader.inlineEntities)
                .ToList();

            var byId = new Dictionary<Guid, EntityBase>();
            foreach (var entity in entities)
            {
                if (entity.Id == Guid.Empty)
                {
                    entity.Id = Guid.NewGuid();
                }

                if (!byId.TryAdd(entity.Id, entity))
                {
                    throw new JsonSerializationException($"Two entities have the id {entity.Id}.");
                }
            }

            EntityBase Resolve(Guid id)
            {
                return byId.TryGetValue(id, out var entity) ? entity : resolveExisting?.Invoke(id)
                    ?? throw new JsonSerializationException($"No entity has the referenced id {id}.");
            }

            reader.fixUps.ForEach(fixUp => fixUp(Resolve));
            return entities;
        }

        private static bool IsEntityObject(JObject item)
        {
            var typeName = ((string)item["$type"])?.Split(',')[0].Trim();
            try
            {
                return typeName != null && typeof(EntityBase).IsAssignableFrom(EntityTypeBinder.Instance.BindToType(null, typeName));
            }
            catch (JsonSerializationException)
            {
                return false;
            }
        }

        // The entities as a JSON array: "$type" on each entity (and on nested objects whose type is not the declared
        // one), entity-typed properties as ids.
        public static string Write(IEnumerable<EntityBase> entities)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = EntityTypeBinder.Instance,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                Formatting = Formatting.Indented,
                ContractResolver = new EntityContractResolver(new EntityJsonFormat()),
            };
            return JsonConvert.SerializeObject((entities ?? Enumerable.Empty<EntityBase>()).Where(e => e != null).ToList(), typeof(List<EntityBase>), settings);
        }

        // True for a property that holds entities: an entity type, or a collection of an entity type.
        internal static bool IsEntityTyped(Type type, out Type elementType)
        {
            elementType = null;
            if (typeof(IEntityBase).IsAssignableFrom(type))
            {
                return true;
            }

            if (type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }

            elementType = type.IsArray
                ? type.GetElementType()
                : type.GetInterfaces().Append(type)
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0])
                    .FirstOrDefault();
            return elementType != null && typeof(IEntityBase).IsAssignableFrom(elementType);
        }

        // An entity-typed property as read: ids (Guid) and inline entity objects, in file order.
        private sealed class PendingReference
        {
            public List<object> Items { get; } = new List<object>();

            public bool IsCollection { get; init; }

            public object Build(Type propertyType, Type elementType, Func<Guid, EntityBase> resolve)
            {
                var values = Items.Select(item => item is Guid id ? resolve(id) : item).ToList();
                var targetType = IsCollection ? elementType : propertyType;
                var wrong = values.FirstOrDefault(v => !targetType.IsInstanceOfType(v));
                if (wrong != null)
                {
                    throw new JsonSerializationException($"The entity {((IEntityBase)wrong).Id} is a {wrong.GetType().Name}, not a {targetType.Name}.");
                }

                if (!IsCollection)
                {
                    return values.FirstOrDefault();
                }

                if (propertyType.IsArray)
                {
                    var array = Array.CreateInstance(elementType, values.Count);
                    for (var i = 0; i < values.Count; i++)
                    {
                        array.SetValue(values[i], i);
                    }

                    return array;
                }

                var listType = typeof(List<>).MakeGenericType(elementType);
                var list = (IList)Activator.CreateInstance(propertyType.IsAssignableFrom(listType) ? listType : propertyType);
                values.ForEach(v => list.Add(v));
                return list;
            }
        }

        // Reads an id, an inline entity object, or an array of them, into a PendingReference.
        private sealed class EntityIdConverter : JsonConverter
        {
            private readonly EntityJsonFormat owner;
            private readonly Type elementType;

            public EntityIdConverter(EntityJsonFormat owner, Type elementType)
            {
                this.owner = owner;
                this.elementType = elementType;
            }

            public override bool CanConvert(Type objectType)
            {
                return true;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                var pending = new PendingReference { IsCollection = elementType != null };
                if (elementType == null)
                {
                    pending.Items.Add(ReadItem(reader, objectType, serializer));
                    return pending;
                }

                if (reader.TokenType != JsonToken.StartArray)
                {
                    throw new JsonSerializationException($"An array of entity ids was expected at '{reader.Path}'.");
                }

                while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                {
                    if (reader.TokenType != JsonToken.Null)
                    {
                        pending.Items.Add(ReadItem(reader, elementType, serializer));
                    }
                }

                return pending;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is IEnumerable items && value is not IEntityBase)
                {
                    serializer.Serialize(writer, items.OfType<IEntityBase>().Select(e => e.Id).ToArray());
                }
                else
                {
                    serializer.Serialize(writer, (value as IEntityBase)?.Id);
                }
            }

            private object ReadItem(JsonReader reader, Type type, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.String && Guid.TryParse((string)reader.Value, out var id))
                {
                    return id;
                }

                if (reader.TokenType == JsonToken.StartObject && serializer.Deserialize(reader, type) is EntityBase inline)
                {
                    owner.inlineEntities.Add(inline);
                    return inline;
                }

                throw new JsonSerializationException($"An entity id was expected at '{reader.Path}'.");
            }
        }

        // Sets the property after every entity is read when the value read is a PendingReference.
        private sealed class DeferredValueProvider : IValueProvider
        {
            private readonly EntityJsonFormat owner;
            private readonly IValueProvider inner;
            private readonly Type propertyType;
            private readonly Type elementType;

            public DeferredValueProvider(EntityJsonFormat owner, IValueProvider inner, Type propertyType, Type elementType)
            {
                this.owner = owner;
                this.inner = inner;
                this.propertyType = propertyType;
                this.elementType = elementType;
            }

            public object GetValue(object target)
            {
                return inner.GetValue(target);
            }

            public void SetValue(object target, object value)
            {
                if (value is PendingReference pending)
                {
                    owner.fixUps.Add(resolve => inner.SetValue(target, pending.Build(propertyType, elementType, resolve)));
                }
                else
                {
                    inner.SetValue(target, value);
                }
            }
        }

        private sealed class EntityContractResolver : DefaultContractResolver
        {
            private readonly EntityJsonFormat owner;

            public EntityContractResolver(EntityJsonFormat owner)
            {
                this.owner = owner;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (property.Converter == null && property.ValueProvider != null && IsEntityTyped(property.PropertyType, out var elementType))
                {
                    property.Converter = new EntityIdConverter(owner, elementType);
                    property.ValueProvider = new DeferredValueProvider(owner, property.ValueProvider, property.PropertyType, elementType);
                }

                return property;
            }
        }

        // Allows the entity classes and the types they carry: the types of their public properties (recursively,
        // through generic arguments and array elements) and, for an abstract, interface or object-typed property,
        // the concrete classes of the entity assemblies that fit it (for object: those with a parameterless
        // constructor). A "$type" may give the full name (with or without the assembly) or a unique short name.
        private sealed class EntityTypeBinder : ISerializationBinder
        {
            public static readonly EntityTypeBinder Instance = new EntityTypeBinder();

            private readonly Lazy<Dictionary<string, Type>> allowedTypes = new Lazy<Dictionary<string, Type>>(ComputeAllowedTypes);

            public Type BindToType(string assemblyName, string typeName)
            {
                return allowedTypes.Value.TryGetValue(typeName, out var type)
                    ? type
                    : throw new JsonSerializationException($"'{typeName}' is not an entity type or a type carried by entities.");
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = serializedType.Assembly.GetName().Name;
                typeName = serializedType.FullName;
            }

            private static Dictionary<string, Type> ComputeAllowedTypes()
            {
                var allTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(GetTypes).ToList();
                var entityTypes = allTypes.Where(t => typeof(EntityBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).ToList();
                var entityAssemblies = entityTypes.Select(t => t.Assembly).Append(typeof(EntityBase).Assembly).ToHashSet();
                var candidates = entityAssemblies.SelectMany(GetTypes)
                    .Where(t => (t.IsClass || t.IsValueType) && !t.IsAbstract && !t.ContainsGenericParameters && !t.IsNested)
                    .ToList();

                var allowed = new HashSet<Type>();
                var queue = new Queue<Type>(entityTypes);
                while (queue.Count > 0)
                {
                    var type = queue.Dequeue();
                    if (!allowed.Add(type))
                    {
                        continue;
                    }

                    foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        Visit(property.PropertyType);
                    }
                }

                void Visit(Type type)
                {
                    if (type.IsArray)
                    {
                        Visit(type.GetElementType());
                        return;
                    }

                    if (type.IsGenericType)
                    {
                        type.GetGenericArguments().ToList().ForEach(Visit);
                    }

                    if (type == typeof(object))
                    {
                        candidates.Where(c => c.IsClass && c.GetConstructor(Type.EmptyTypes) != null).ToList().ForEach(queue.Enqueue);
                    }
                    else if (type.IsAbstract || type.IsInterface)
                    {
                        candidates.Where(type.IsAssignableFrom).ToList().ForEach(queue.Enqueue);
                    }
                    else if (entityAssemblies.Contains(type.Assembly) && !type.IsPrimitive)
                    {
                        queue.Enqueue(type);
                    }
                }

                var byName = new Dictionary<string, Type>();
                foreach (var type in allowed.Where(t => t.FullName != null))
                {
                    byName[type.FullName] = type;
                }

                foreach (var group in allowed.GroupBy(t => t.Name).Where(g => g.Count() == 1 && !byName.ContainsKey(g.Key)))
                {
                    byName[group.Key] = group.Single();
                }

                return byName;
            }

            private static IEnumerable<Type> GetTypes(Assembly assembly)
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    return exception.Types.Where(t => t != null);
                }
            }
        }
    }
}
