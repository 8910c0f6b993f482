// Stand-in for the platform's synoptic manager: synoptic contents kept in memory by type and
// name; images read from <DataDirectory>/Synoptics/Images.
namespace FendaVia.Influx.DataServices
{
    public interface ISynopticManager
    {
        bool CreateSynoptic(SynopticModel model, SynopticType type);

        bool UpdateSynoptic(string name, SynopticModel model, SynopticType type);

        void CopySynoptic(string name, SynopticType type);

        void DeleteSynoptic(string name, SynopticType type);

        IReadOnlyList<string> GetSynopticsContents(IEnumerable<string> names, SynopticType type);

        void SaveSynoptic(string currentName, string newName, SynopticType type, string content);

        IEnumerable<string> GetImagesFromAllSynoptics();

        IReadOnlyList<string> GetSynopticNames(SynopticType type);

        IReadOnlyList<string> GetSynopticNames(SynopticType type, Guid parentId);

        byte[] GetImage(string fileName);
    }

    public class SynopticManager : ISynopticManager
    {
        private readonly object gate = new object();
        private readonly Dictionary<SynopticType, SortedDictionary<string, string>> synoptics = new Dictionary<SynopticType, SortedDictionary<string, string>>();

        public SynopticManager()
        {
        }

        // False when a synoptic of that name already exists.
        public bool CreateSynoptic(SynopticModel model, SynopticType type)
        {
            var name = GetName(model);
            lock (gate)
            {
                var contents = GetContents(type);
                if (contents.ContainsKey(name))
                {
                    return false;
                }

                contents[name] = JsonSynopticHelper.CreateContent(model);
                return true;
            }
        }

        // False when no synoptic has that name; a new name in the model renames it.
        public bool UpdateSynoptic(string name, SynopticModel model, SynopticType type)
        {
            var newName = GetName(model);
            lock (gate)
            {
                var contents = GetContents(type);
                if (name == null || !contents.TryGetValue(name, out var content))
                {
                    return false;
                }

                if (newName != name && contents.ContainsKey(newName))
                {
                    throw new InvalidOperationException($"A synoptic named '{newName}' already exists.");
                }

                contents.Remove(name);
                contents[newName] = JsonSynopticHelper.UpdateContent(content, model);
                return true;
            }
        }

        // The copy is named "<name> (copy)", or "<name> (copy N)" when that name is taken.
        public void CopySynoptic(string name, SynopticType type)
        {
            lock (gate)
            {
                var contents = GetContents(type);
                if (name == null || !contents.TryGetValue(name, out var content))
                {
                    throw new InvalidOperationException($"The synoptic '{name}' does not exist.");
                }

                var copyName = $"{name} (copy)";
                for (var i = 2; contents.ContainsKey(copyName); i++)
                {
                    copyName = $"{name} (copy {i})";
                }

                contents[copyName] = JsonSynopticHelper.Rename(content, copyName);
            }
        }

        public void DeleteSynoptic(string name, SynopticType type)
        {
            lock (gate)
            {
                if (name != null)
                {
                    GetContents(type).Remove(name);
                }
            }
        }

        // The contents of the names that exist, in the order asked.
        public IReadOnlyList<string> GetSynopticsContents(IEnumerable<string> names, SynopticType type)
        {
            lock (gate)
            {
                var contents = GetContents(type);
                return (names ?? Enumerable.Empty<string>())
                    .Where(n => n != null && contents.ContainsKey(n))
                    .Select(n => contents[n])
                    .ToList();
            }
        }

        // Stores the content under the new name and removes the current one (a new synoptic when there is no current name).
        public void SaveSynoptic(string currentName, string newName, SynopticType type, string content)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentException("The synoptic name is required.", nameof(newName));
            }

            lock (gate)
            {
                var contents = GetContents(type);
                if (!string.IsNullOrEmpty(currentName) && currentName != newName)
                {
                    contents.Remove(currentName);
                }

                contents[newName] = content;
            }
        }

        public IEnumerable<string> GetImagesFromAllSynoptics()
        {
            var directory = GetImagesDirectory();
            if (!Directory.Exists(directory))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetFiles(directory)
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public IReadOnlyList<string> GetSynopticNames(SynopticType type)
        {
            lock (gate)
            {
                return GetContents(type).Keys.ToList();
            }
        }

        // The names of the synoptics whose content lists that parent.
        public IReadOnlyList<string> GetSynopticNames(SynopticType type, Guid parentId)
        {
            lock (gate)
            {
                return GetContents(type)
                    .Where(s => JsonSynopticHelper.GetParentsIdsFromContent(s.Value).Contains(parentId))
                    .Select(s => s.Key)
                    .ToList();
            }
        }

        public byte[] GetImage(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || fileName == "." || fileName == "..")
            {
                throw new ArgumentException("Invalid image file name.", nameof(fileName));
            }

            var path = Path.Combine(GetImagesDirectory(), fileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The synoptic image '{fileName}' does not exist.", fileName);
            }

            return File.ReadAllBytes(path);
        }

        private static string GetName(SynopticModel model)
        {
            var name = model?.Content?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("The synoptic name is required.", nameof(model));
            }

            return name;
        }

        private SortedDictionary<string, string> GetContents(SynopticType type)
        {
            if (!synoptics.TryGetValue(type, out var contents))
            {
                contents = new SortedDictionary<string, string>(StringComparer.Ordinal);
                synoptics[type] = contents;
            }

            return contents;
        }

        private static string GetImagesDirectory()
        {
            return Path.Combine(InfluxEnvironment.DataDirectory ?? string.Empty, "Synoptics", "Images");
        }
    }
}
