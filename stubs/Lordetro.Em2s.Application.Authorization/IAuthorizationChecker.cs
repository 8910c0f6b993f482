// Stand-in for the platform's authorization interfaces (answered by AuthorizationChecker and
// AuthorizationProvider from the current user's settings).
namespace Lordetro.Em2s.Application.Authorization
{
    public interface IAuthorizationChecker
    {
        Task<bool> IsGrantedAsync(Permission permission, Guid securableId);

        Task<bool> IsGrantedAsync(Permission permission, SecurableHierarchyNode node);

        Task<bool> HasProfilePermission(Permission permission);

        Task<bool> IsCurrentUserAdmin();
    }

    public interface IAuthorizationProvider
    {
        Task<IEnumerable<Role>> GetRolesAsync(string[] roles);

        Task<IEnumerable<Profile>> GetProfilesAsync(string[] profiles);
    }
}
