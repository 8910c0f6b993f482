// Part of the record stand-ins: reads the platform records (events, event definitions, indicators, rain events,
// tags...) that the entities file of the data directory carries beside the entities, each naming its class with "$type".
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Utils
{
    internal static class DataFileRecords
    {
        internal const string FileName = "entities.json";

        // The objects of the entities file whose "$type" names T or a class derived from T.
        internal static List<(Type Type, JObject Json)> Read<T>()
        {
            var result = new List<(Type, JObject)>();
            var directory = InfluxEnvironment.DataDirectory;
            if (string.IsNullOrEmpty(directory))
            {
                return result;
            }

            var path = Path.Combine(directory, FileName);
            if (!File.Exists(path))
            {
                return result;
            }

            var array = JToken.Parse(File.ReadAllText(path)) as JArray;
            if (array == null)
            {
                return result;
            }

            foreach (var item in array.OfType<JObject>())
            {
                var type = ResolveType((string)item["$type"]);
                if (type != null && typeof(T).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var json = (JObject)item.DeepClone();
                    json.Remove("$type");
                    result.Add((type, json));
                }
            }

            return result;
        }

        // The records of type T, deserialized with Newtonsoft (private setters marked [JsonProperty] are filled).
        internal static List<T> Load<T>()
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc });
            return Read<T>().Select(r => (T)r.Json.ToObject(r.Type, serializer)).ToList();
        }

        // Reads an entity reference written either as an id or as an object carrying "Id"/"id".
        internal static Guid? ReadId(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token is JObject obj)
            {
                token = obj["Id"] ?? obj["id"];
                if (token == null)
                {
                    return null;
                }
            }

            return Guid.TryParse(token.ToString(), out var id) ? id : null;
        }

        private static Type ResolveType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            var type = Type.GetType(typeName, false);
            if (type != null)
            {
                return type;
            }

            // "Namespace.Class" alone, an assembly name that is not this one, or a unique short class name.
            var name = typeName.Split(',')[0].Trim();
            var assembly = typeof(DataFileRecords).Assembly;
            var found = assembly.GetType(name, false);
            if (found != null || name.Contains('.'))
            {
                return found;
            }

            var matches = assembly.GetTypes().Where(t => t.IsClass && t.IsPublic && t.Name == name).Take(2).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }
    }
}
