// Stand-in for the platform's authorization checker and provider: both answer from the current
// user's permissions (CurrentUser), so a missing permission is denied.
namespace Lordetro.Em2s.Application.Authorization
{
    public class AuthorizationChecker : IAuthorizationChecker
    {
        private readonly CurrentUser currentUser;

        public AuthorizationChecker(CurrentUser currentUser)
        {
            this.currentUser = currentUser;
        }

        // Permissions are not restricted per entity here: a granted permission holds on every securable.
        public Task<bool> IsGrantedAsync(Permission permission, Guid securableId)
        {
            return Task.FromResult(IsGranted(permission));
        }

        public Task<bool> IsGrantedAsync(Permission permission, SecurableHierarchyNode node)
        {
            return Task.FromResult(node != null && IsGranted(permission));
        }

        public Task<bool> HasProfilePermission(Permission permission)
        {
            return Task.FromResult(IsGranted(permission));
        }

        public Task<bool> IsCurrentUserAdmin()
        {
            return Task.FromResult(currentUser.IsAdmin());
        }

        private bool IsGranted(Permission permission)
        {
            return permission != null && currentUser.HasPermission(permission.Name);
        }
    }

    public class AuthorizationProvider : IAuthorizationProvider
    {
        private readonly CurrentUser currentUser;

        public AuthorizationProvider(CurrentUser currentUser)
        {
            this.currentUser = currentUser;
        }

        // Roles carry no permissions of their own: the user's permissions are given directly in its settings.
        public Task<IEnumerable<Role>> GetRolesAsync(string[] roles)
        {
            IEnumerable<Role> result = (roles ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .Select(name => new Role(name, Array.Empty<Permission>()))
                .ToArray();
            return Task.FromResult(result);
        }

        // The user's own profile holds the user's permissions; any other profile name holds none.
        public Task<IEnumerable<Profile>> GetProfilesAsync(string[] profiles)
        {
            var profileName = currentUser.ProfileName;
            var permissions = currentUser.Permissions.Select(name => new Permission(name)).ToArray();
            IEnumerable<Profile> result = (profiles ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .Select(name => new Profile(name, name == profileName ? permissions : Array.Empty<Permission>()))
                .ToArray();
            return Task.FromResult(result);
        }
    }
}
