// Stand-in for the platform's entity tags and attributes. They are records of the entities file, e.g.
// {"$type":"FendaVia.Influx.Tags.EntityTagsValues, Platform.Stubs","Entity":"<entity id>","Tags":["north","pump"]} and
// {"$type":"FendaVia.Influx.Tags.EntityAttributesValues, Platform.Stubs","Entity":"<entity id>","Attributes":{"Owner":"City"}};
// tags and attributes do not change with time.
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Utils;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Tags
{
    public class EntityAttributesValues
    {
        public EntityBase Entity { get; set; }

        public IEnumerable<KeyValuePair<string, object>> Attributes { get; set; }
    }

    public class EntityTagsValues
    {
        public EntityBase Entity { get; set; }

        public string[] Tags { get; set; }
    }

    public interface IEntityExtraInformationsService
    {
        IEnumerable<EntityAttributesValues> GetAttributes(EntityBase[] entityBases, TimeContext timeContext);

        IEnumerable<EntityTagsValues> GetTags(IEnumerable<IEntityBase> entities, TimeContext timeContext);
    }

    public class InMemoryEntityExtraInformationsService : IEntityExtraInformationsService
    {
        private readonly Dictionary<Guid, string[]> tags = new Dictionary<Guid, string[]>();
        private readonly Dictionary<Guid, KeyValuePair<string, object>[]> attributes = new Dictionary<Guid, KeyValuePair<string, object>[]>();

        public InMemoryEntityExtraInformationsService()
        {
            foreach (var (_, json) in DataFileRecords.Read<EntityTagsValues>())
            {
                var id = DataFileRecords.ReadId(json["Entity"]);
                if (id.HasValue)
                {
                    var values = (json["Tags"] as JArray)?.Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)) ?? Enumerable.Empty<string>();
                    tags[id.Value] = (tags.TryGetValue(id.Value, out var known) ? known : Array.Empty<string>()).Concat(values).Distinct().ToArray();
                }
            }

            foreach (var (_, json) in DataFileRecords.Read<EntityAttributesValues>())
            {
                var id = DataFileRecords.ReadId(json["Entity"]);
                if (id.HasValue && json["Attributes"] is JObject values)
                {
                    var known = attributes.TryGetValue(id.Value, out var existing) ? existing : Array.Empty<KeyValuePair<string, object>>();
                    var added = values.Properties().Select(p => new KeyValuePair<string, object>(p.Name, ToValue(p.Value)));
                    attributes[id.Value] = known.Where(k => values.Property(k.Key) == null).Concat(added).ToArray();
                }
            }
        }

        // One item per entity (the same instance as given), with an empty array when it has no attribute.
        public IEnumerable<EntityAttributesValues> GetAttributes(EntityBase[] entityBases, TimeContext timeContext)
        {
            return (entityBases ?? Array.Empty<EntityBase>())
                .Where(e => e != null)
                .GroupBy(e => e.Id)
                .Select(g => new EntityAttributesValues
                {
                    Entity = g.First(),
                    Attributes = attributes.TryGetValue(g.Key, out var values) ? values.ToArray() : Array.Empty<KeyValuePair<string, object>>()
                })
                .ToList();
        }

        // One item per entity that has tags (the same instance as given), at most one per id.
        public IEnumerable<EntityTagsValues> GetTags(IEnumerable<IEntityBase> entities, TimeContext timeContext)
        {
            return (entities ?? Enumerable.Empty<IEntityBase>())
                .OfType<EntityBase>()
                .GroupBy(e => e.Id)
                .Where(g => tags.ContainsKey(g.Key))
                .Select(g => new EntityTagsValues { Entity = g.First(), Tags = tags[g.Key].ToArray() })
                .ToList();
        }

        private static object ToValue(JToken token)
        {
            return token is JValue value ? value.Value : token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
