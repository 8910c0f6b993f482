// Stand-in for the platform's data source base: a polymorphic JSON object whose "dataSourceTypeName" names its
// class (the short class name), read and written the same way by Newtonsoft.Json and System.Text.Json.
using System.Collections.Concurrent;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Lordetro.Em2s.Application.TimeSeries
{
    [Newtonsoft.Json.JsonConverter(typeof(DataSourceTypeNameJsonConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(DataSourceSystemTextJsonConverterFactory))]
    public abstract class DataSource
    {
        private string dataSourceTypeName;

        // The short name of the concrete class unless the body named another.
        [JsonProperty("dataSourceTypeName")]
        public string DataSourceTypeName
        {
            get => dataSourceTypeName ?? GetType().Name;
            set => dataSourceTypeName = value;
        }
    }

    // Reads a data source as the class that its "dataSourceTypeName" (or "$type") names; writes it as usual.
    internal sealed class DataSourceTypeNameJsonConverter : Newtonsoft.Json.JsonConverter
    {
        private static readonly ConcurrentDictionary<string, Type> TypesByName = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(DataSource).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var typeName = GetString(json, "dataSourceTypeName") ?? ShortName(GetString(json, "$type"));
            var namedType = string.IsNullOrEmpty(typeName) ? null : FindType(typeName);
            var targetType = namedType != null && objectType.IsAssignableFrom(namedType) ? namedType : objectType;
            if (targetType.IsAbstract || targetType.IsInterface)
            {
                throw new JsonSerializationException($"Unknown data source type '{typeName}'.");
            }

            var target = existingValue != null && targetType.IsInstanceOfType(existingValue)
                ? existingValue
                : (serializer.ContractResolver.ResolveContract(targetType) as JsonObjectContract)?.DefaultCreator?.Invoke()
                  ?? Activator.CreateInstance(targetType, true);
            using (var objectReader = json.CreateReader())
            {
                serializer.Populate(objectReader, target);
            }
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Data sources are written by the default serialization.");
        }

        private static string GetString(JObject json, string name)
        {
            var property = json.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return property?.Value.Type == JTokenType.String ? (string)property.Value : null;
        }

        // "Namespace.Name, Assembly" -> "Name".
        private static string ShortName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            var name = typeName.Split(',')[0].Trim();
            var dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }

        private static Type FindType(string name)
        {
            return TypesByName.GetOrAdd(name, n => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => !t.IsAbstract && typeof(DataSource).IsAssignableFrom(t) && string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)));
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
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

    // Lets System.Text.Json read and write data sources through the same Newtonsoft encoding (camelCase names).
    internal sealed class DataSourceSystemTextJsonConverterFactory : System.Text.Json.Serialization.JsonConverterFactory
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(DataSource).IsAssignableFrom(typeToConvert);
        }

        public override System.Text.Json.Serialization.JsonConverter CreateConverter(Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            return (System.Text.Json.Serialization.JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert));
        }

        private sealed class Converter<TDataSource> : System.Text.Json.Serialization.JsonConverter<TDataSource>
            where TDataSource : DataSource
        {
            public override TDataSource Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
            {
                using (var document = System.Text.Json.JsonDocument.ParseValue(ref reader))
                {
                    return (TDataSource)JsonConvert.DeserializeObject(document.RootElement.GetRawText(), typeToConvert, Settings);
                }
            }

            public override void Write(System.Text.Json.Utf8JsonWriter writer, TDataSource value, System.Text.Json.JsonSerializerOptions options)
            {
                writer.WriteRawValue(JsonConvert.SerializeObject(value, value.GetType(), Settings));
            }
        }
    }
}
