// Stand-in for the platform's permission types: a permission is known by its name, and the
// hierarchical permissions used by the module are named after their property.
namespace Lordetro.Em2s.Application.Authorization
{
    public class Permission
    {
        internal Permission(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override bool Equals(object obj)
        {
            return obj is Permission other && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class PlatformHierarchicalPermissions
    {
        public static Permission TimeSeriesManualDataEntry { get; } = new Permission(nameof(TimeSeriesManualDataEntry));

        public static Permission ViewData { get; } = new Permission(nameof(ViewData));

        public static Permission WorkspacePublicViewsEdition { get; } = new Permission(nameof(WorkspacePublicViewsEdition));
    }

    public class SecurableHierarchyNode
    {
        public SecurableHierarchyNode(Guid id)
        {
            Id = id;
        }

        internal Guid Id { get; }
    }
}
