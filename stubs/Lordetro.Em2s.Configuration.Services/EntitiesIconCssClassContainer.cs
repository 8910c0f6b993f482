// Stand-in for the platform's icon table of the configuration tree: the CSS icon class of each
// entity class (an entry for a base class covers its subclasses).
namespace Lordetro.Em2s.Configuration.Services
{
    public interface IEntitiesIconCssClassContainer
    {
        string GetIconCssClass(Type type);
    }

    public class EntitiesIconCssClassContainer : IEntitiesIconCssClassContainer
    {
        public EntitiesIconCssClassContainer()
        {
        }

        // Filled by the host; empty by default, which gives no icon.
        public IDictionary<Type, string> IconCssClasses { get; } = new Dictionary<Type, string>();

        public string GetIconCssClass(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (IconCssClasses.TryGetValue(current, out var cssClass))
                {
                    return cssClass;
                }
            }

            return null;
        }
    }
}
