// Stand-in for the platform's synoptic model: a synoptic is a named JSON content that lists the
// hierarchy nodes it belongs to under "parents".
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.DataServices
{
    public enum SynopticType
    {
        Client = 0
    }

    public class SynopticContent
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class SynopticHierarchy
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }
    }

    public class SynopticModel
    {
        public SynopticContent Content { get; set; }

        public IEnumerable<SynopticHierarchy> Parents { get; set; }
    }

    public static class JsonSynopticHelper
    {
        // The ids of "parents[*].id" of a synoptic content; empty when the content has none or is not a JSON object.
        public static IEnumerable<Guid> GetParentsIdsFromContent(string content)
        {
            var parents = ParseObject(content)?.GetValue("parents", StringComparison.OrdinalIgnoreCase) as JArray;
            if (parents == null)
            {
                return Enumerable.Empty<Guid>();
            }

            var ids = new List<Guid>();
            foreach (var parent in parents.OfType<JObject>())
            {
                var id = parent.GetValue("id", StringComparison.OrdinalIgnoreCase);
                if (id != null && Guid.TryParse(id.ToString(), out var guid))
                {
                    ids.Add(guid);
                }
            }

            return ids;
        }

        internal static string CreateContent(SynopticModel model)
        {
            var content = new JObject
            {
                ["name"] = model.Content?.Name,
                ["description"] = model.Content?.Description,
                ["parents"] = CreateParents(model.Parents)
            };
            return content.ToString(Formatting.None);
        }

        // The content with the name, description and parents of the model, other members kept.
        internal static string UpdateContent(string content, SynopticModel model)
        {
            var updated = ParseObject(content) ?? new JObject();
            updated["name"] = model.Content?.Name;
            updated["description"] = model.Content?.Description;
            updated["parents"] = CreateParents(model.Parents);
            return updated.ToString(Formatting.None);
        }

        // The content with another name, other members kept; a content that is not a JSON object is kept as it is.
        internal static string Rename(string content, string name)
        {
            var renamed = ParseObject(content);
            if (renamed == null)
            {
                return content;
            }

            renamed["name"] = name;
            return renamed.ToString(Formatting.None);
        }

        private static JArray CreateParents(IEnumerable<SynopticHierarchy> parents)
        {
            return new JArray((parents ?? Enumerable.Empty<SynopticHierarchy>())
                .Where(p => p != null)
                .Select(p => new JObject
                {
                    ["id"] = p.Id,
                    ["name"] = p.Name,
                    ["fullName"] = p.FullName
                }));
        }

        private static JObject ParseObject(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return JToken.Parse(content) as JObject;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
