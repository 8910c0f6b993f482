// Stand-in for the platform's hierarchy names and categories: the default hierarchy definition, the node
// categories, and the resolver of custom hierarchy aliases (a fixed alias map from the host's configuration).
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.Hierarchies
{
    public enum HierarchyNodeCategory
    {
        Primary
    }

    public static class StandardHierarchies
    {
        internal const string DefaultName = "Default";

        public static HierarchyDefinition Default { get; } = new HierarchyDefinition(DefaultName);
    }

    public interface ICustomEntityHierarchyNameResolver
    {
        string TryGetHierarchyName(string alias);
    }

    // Aliases come from the configuration section "HierarchyAliases" (alias → hierarchy name); unknown → null.
    public class CustomEntityHierarchyNameResolver : ICustomEntityHierarchyNameResolver
    {
        internal const string SectionName = "HierarchyAliases";

        private readonly Dictionary<string, string> aliases;

        public CustomEntityHierarchyNameResolver(IConfiguration configuration)
        {
            aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in configuration?.GetSection(SectionName).GetChildren() ?? Enumerable.Empty<IConfigurationSection>())
            {
                if (!string.IsNullOrWhiteSpace(child.Value))
                {
                    aliases[child.Key] = child.Value;
                }
            }
        }

        public string TryGetHierarchyName(string alias)
        {
            return alias != null && aliases.TryGetValue(alias, out var name) ? name : null;
        }
    }
}
