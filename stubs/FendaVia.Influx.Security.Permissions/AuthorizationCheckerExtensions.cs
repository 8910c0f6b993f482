// Stand-in for the platform's authorization helpers: per-node checks answered by the authorization checker.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Security.Permissions
{
    public static class AuthorizationCheckerExtensions
    {
        // Granted on the area itself or on any entity below it in the default hierarchy.
        public static bool HasPermissionOnAreaChildren(this IAuthorizationChecker checker, IHierarchyService hierarchyService, Guid areaId, Permission permission)
        {
            if (checker.IsGrantedAsync(permission, areaId).GetAwaiter().GetResult())
            {
                return true;
            }

            var descendants = hierarchyService?.GetDescendantsUsingDefaultHierarchy<IEntityBase>(areaId) ?? Enumerable.Empty<IEntityBase>();
            return descendants.Any(e => e != null && checker.IsGrantedAsync(permission, e.Id).GetAwaiter().GetResult());
        }

        public static bool CanViewEvents(this IAuthorizationChecker checker, Guid nodeId)
        {
            return checker.IsGrantedAsync(InfluxHierarchicalPermissions.EventsViewer, nodeId).GetAwaiter().GetResult();
        }
    }
}
