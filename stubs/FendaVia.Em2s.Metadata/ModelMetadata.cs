// Stand-in for the platform's model metadata: built by reflection over the entity classes (types deriving from
// EntityBase) of the loaded model assemblies, with their properties under their data member names.
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace FendaVia.Em2s.Metadata
{
    public class TypeMetadataBase
    {
        public Type ClrType { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }
    }

    public class TypeMetadata : TypeMetadataBase
    {
        public IEnumerable<PropertyMetadata> Properties { get; set; }

        public string DataContractFullName { get; set; }
    }

    public class EnumFieldMetadata
    {
        public string Name { get; set; }

        public LocalizableString DisplayName { get; set; }
    }

    public class EnumMetadata : TypeMetadataBase
    {
        public IEnumerable<EnumFieldMetadata> Fields { get; set; }
    }

    public class LocalizedText
    {
        public string Value { get; set; }
    }

    public class PropertyMetadata
    {
        internal PropertyInfo PropertyInfo { get; set; }

        public string Name { get; set; }

        public string DataMemberName { get; set; }

        public LocalizedText DisplayName { get; set; }

        public TypeMetadataBase Type { get; set; }

        public bool IsEntityReference { get; set; }

        public object GetValue(object target)
        {
            return PropertyInfo.GetValue(target);
        }

        // Uses the property's setter even when it is not public.
        public void SetValue(object target, object value)
        {
            var setter = PropertyInfo.GetSetMethod(true);
            if (setter is null)
            {
                throw new InvalidOperationException($"Property '{Name}' of '{PropertyInfo.DeclaringType?.Name}' cannot be set.");
            }

            setter.Invoke(target, new[] { value });
        }
    }

    public interface IModelMetadata
    {
        IEnumerable<TypeMetadataBase> Types { get; }

        TypeMetadata GetTypeMetadata(Type type);
    }

    public class ModelMetadata : IModelMetadata
    {
        private readonly Dictionary<Type, TypeMetadata> typeMetadatas = new Dictionary<Type, TypeMetadata>();
        private readonly Dictionary<Type, EnumMetadata> enumMetadatas = new Dictionary<Type, EnumMetadata>();
        private readonly object sync = new object();

        // Model assemblies: this stubs assembly plus the given ones; when none is given, every loaded assembly that
        // references this one.
        public ModelMetadata(IEnumerable<Assembly> assemblies = null)
        {
            var modelAssembly = typeof(EntityBase).Assembly;
            var given = assemblies?.Where(a => a != null).ToList();
            var modelAssemblies = given is { Count: > 0 }
                ? given.Prepend(modelAssembly).Distinct().ToList()
                : GetReferencingAssemblies(modelAssembly);

            var entityTypes = modelAssemblies
                .SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.ContainsGenericParameters && typeof(EntityBase).IsAssignableFrom(t))
                .Distinct()
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToList();

            var types = new List<TypeMetadataBase>();
            lock (sync)
            {
                foreach (var entityType in entityTypes)
                {
                    types.Add(GetOrCreateTypeMetadata(entityType));
                }

                types.AddRange(enumMetadatas.Values.OrderBy(e => e.FullName, StringComparer.Ordinal));
            }

            Types = types.AsReadOnly();
        }

        public ReadOnlyCollection<TypeMetadataBase> Types { get; }

        IEnumerable<TypeMetadataBase> IModelMetadata.Types => Types;

        // Metadata of any class (built on first use); null for null, enum and primitive types.
        public TypeMetadata GetTypeMetadata(Type type)
        {
            if (type is null || type.IsEnum || type.IsPrimitive)
            {
                return null;
            }

            lock (sync)
            {
                return GetOrCreateTypeMetadata(type);
            }
        }

        private TypeMetadata GetOrCreateTypeMetadata(Type type)
        {
            if (typeMetadatas.TryGetValue(type, out var existing))
            {
                return existing;
            }

            var metadata = new TypeMetadata
            {
                ClrType = type,
                Name = type.Name,
                FullName = type.FullName,
                DataContractFullName = GetDataContractFullName(type),
            };
            typeMetadatas.Add(type, metadata);
            metadata.Properties = GetSerializableProperties(type).Select(CreatePropertyMetadata).ToList();
            return metadata;
        }

        private PropertyMetadata CreatePropertyMetadata(PropertyInfo property)
        {
            var displayName = property.GetCustomAttribute<LocalizableDisplayNameAttribute>(true)?.LocalizableDisplayName;
            return new PropertyMetadata
            {
                PropertyInfo = property,
                Name = property.Name,
                DataMemberName = TypeExtensions.GetDataMemberName(property),
                DisplayName = new LocalizedText { Value = (string)displayName ?? property.Name },
                Type = GetPropertyTypeMetadata(property.PropertyType),
                IsEntityReference = typeof(IEntityReference).IsAssignableFrom(property.PropertyType),
            };
        }

        private TypeMetadataBase GetPropertyTypeMetadata(Type type)
        {
            if (type.IsEnum)
            {
                return GetOrCreateEnumMetadata(type);
            }

            return new TypeMetadataBase { ClrType = type, Name = type.Name, FullName = type.FullName };
        }

        private EnumMetadata GetOrCreateEnumMetadata(Type type)
        {
            if (!enumMetadatas.TryGetValue(type, out var metadata))
            {
                metadata = new EnumMetadata
                {
                    ClrType = type,
                    Name = type.Name,
                    FullName = type.FullName,
                    Fields = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                        .Select(f => new EnumFieldMetadata
                        {
                            Name = f.Name,
                            DisplayName = f.GetCustomAttribute<LocalizableDisplayNameAttribute>()?.LocalizableDisplayName ?? LocalizableString.FromString(f.Name),
                        })
                        .ToList(),
                };
                enumMetadatas.Add(type, metadata);
            }

            return metadata;
        }

        // A [DataContract] type exposes its [DataMember] properties; any other type its public readable properties,
        // except those marked [IgnoreDataMember] or [JsonIgnore].
        private static IEnumerable<PropertyInfo> GetSerializableProperties(Type type)
        {
            var properties = ReflectionHelper.GetProperties(type).Where(p => p.CanRead);
            if (type.GetCustomAttribute<DataContractAttribute>(false) != null)
            {
                return properties.Where(p => p.GetCustomAttribute<DataMemberAttribute>(true) != null);
            }

            return properties.Where(p => p.GetCustomAttribute<IgnoreDataMemberAttribute>(true) == null
                && p.GetCustomAttribute<JsonIgnoreAttribute>(true) == null);
        }

        private static string GetDataContractFullName(Type type)
        {
            var dataContract = type.GetCustomAttribute<DataContractAttribute>(false);
            if (dataContract is null || (string.IsNullOrEmpty(dataContract.Name) && string.IsNullOrEmpty(dataContract.Namespace)))
            {
                return type.FullName;
            }

            var name = string.IsNullOrEmpty(dataContract.Name) ? type.Name : dataContract.Name;
            return string.IsNullOrEmpty(dataContract.Namespace) ? name : dataContract.Namespace.TrimEnd('/') + "/" + name;
        }

        private static List<Assembly> GetReferencingAssemblies(Assembly modelAssembly)
        {
            var modelName = modelAssembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .Where(a => a == modelAssembly || a.GetReferencedAssemblies().Any(r => r.Name == modelName))
                .ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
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
