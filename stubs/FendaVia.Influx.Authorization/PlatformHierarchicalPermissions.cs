// Stand-in for the platform's Influx-specific hierarchical permissions (a permission is known by its name).
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Authorization
{
    public static class PlatformHierarchicalPermissions
    {
        public static Permission DataValidation { get; } = new Permission(nameof(DataValidation));
    }
}
