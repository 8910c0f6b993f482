// Stand-in for the platform's reflection helpers (properties, data member names, entity collections).
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace FendaVia.Em2s
{
    public static class TypeExtensions
    {
        public static PropertyInfo GetPropertyFromDataMemberName(this Type type, string dataMemberName)
        {
            return ReflectionHelper.GetProperties(type).FirstOrDefault(p => GetDataMemberName(p) == dataMemberName)
                ?? ReflectionHelper.GetProperties(type).FirstOrDefault(p => p.Name == dataMemberName);
        }

        public static T GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute
        {
            return type.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
        }

        // The name a property is serialized under: its [DataMember] name, else its [JsonProperty] name, else its own name.
        internal static string GetDataMemberName(PropertyInfo property)
        {
            var dataMember = property.GetCustomAttribute<DataMemberAttribute>(true);
            if (!string.IsNullOrEmpty(dataMember?.Name))
            {
                return dataMember.Name;
            }

            var jsonProperty = property.GetCustomAttribute<JsonPropertyAttribute>(true);
            if (!string.IsNullOrEmpty(jsonProperty?.PropertyName))
            {
                return jsonProperty.PropertyName;
            }

            return property.Name;
        }
    }

    public static class ReflectionHelper
    {
        // Public instance properties (no indexers); when a property hides a base one, the most derived one is kept.
        public static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => GetDepth(p.DeclaringType)).First())
                .ToList();
        }

        private static int GetDepth(Type type)
        {
            var depth = 0;
            while (type != null)
            {
                depth++;
                type = type.BaseType;
            }

            return depth;
        }
    }

    public static class ReflectionTools
    {
        // True for a collection whose items are entity references.
        public static bool IsEntityCollection(Type type)
        {
            if (type is null || type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }

            var elementType = GetElementType(type);
            return elementType != null && typeof(IEntityReference).IsAssignableFrom(elementType);
        }

        private static Type GetElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }

            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }
    }
}
