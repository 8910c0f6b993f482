// Stand-in for the platform's serialization helpers (DataContractSerializer round trips, JSON field defaults).
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace FendaVia.Em2s
{
    public static class SerializationHelper
    {
        public static string SerializeWithDataContract(object value, Type[] knownTypes)
        {
            var serializer = CreateSerializer(knownTypes);
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                serializer.WriteObject(writer, value);
            }

            return builder.ToString();
        }

        public static T DeserializeWithDataContract<T>(string serialized, Type[] knownTypes)
        {
            var serializer = CreateSerializer(knownTypes);
            using (var reader = XmlReader.Create(new StringReader(serialized)))
            {
                return (T)serializer.ReadObject(reader);
            }
        }

        // The root is read and written as object so that the concrete type travels with the data; references are
        // preserved so entities that point to each other (e.g. Parent) round-trip.
        private static DataContractSerializer CreateSerializer(Type[] knownTypes)
        {
            return new DataContractSerializer(typeof(object), new DataContractSerializerSettings
            {
                KnownTypes = knownTypes ?? Array.Empty<Type>(),
                PreserveObjectReferences = true,
                DataContractResolver = new ClrTypeResolver(),
            });
        }

        // Resolves types that are not among the known types by their CLR name and assembly, so plain entity classes
        // round-trip too.
        private sealed class ClrTypeResolver : DataContractResolver
        {
            private const string ClrPrefix = "clr:";

            public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
            {
                if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
                {
                    return true;
                }

                var dictionary = new XmlDictionary();
                typeName = dictionary.Add(XmlConvert.EncodeLocalName(type.FullName));
                typeNamespace = dictionary.Add(ClrPrefix + type.Assembly.FullName);
                return true;
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
            {
                var type = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
                if (type is null && typeNamespace != null && typeNamespace.StartsWith(ClrPrefix, StringComparison.Ordinal))
                {
                    type = Type.GetType(XmlConvert.DecodeName(typeName) + ", " + typeNamespace.Substring(ClrPrefix.Length));
                }

                return type;
            }
        }
    }

    public static class JsonHelper
    {
        public static void SetFieldIfNotDefined(JObject jObject, string field, object value)
        {
            if (jObject[field] is null)
            {
                jObject[field] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
            }
        }
    }
}
