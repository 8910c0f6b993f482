// Stand-in for the platform's user, role and profile records (filled from the current user's
// settings file by CurrentUser and AuthorizationProvider).
namespace Lordetro.Em2s.Application.Authorization
{
    public class User
    {
        public string UserName { get; internal set; } = string.Empty;

        public string FirstName { get; internal set; } = string.Empty;

        public string[] Roles { get; internal set; } = Array.Empty<string>();

        public IEnumerable<UserProfiles> Profiles { get; internal set; } = Array.Empty<UserProfiles>();
    }

    public class UserProfiles
    {
        public IEnumerable<string> Profiles { get; internal set; } = Array.Empty<string>();
    }

    public class Role
    {
        internal Role(string name, IEnumerable<Permission> permissions)
        {
            Name = name;
            Permissions = permissions.ToArray();
        }

        internal string Name { get; }

        public IEnumerable<Permission> Permissions { get; }
    }

    public class Profile
    {
        internal Profile(string name, IEnumerable<Permission> permissions)
        {
            Name = name;
            Permissions = permissions.ToArray();
        }

        internal string Name { get; }

        public IEnumerable<Permission> Permissions { get; }
    }
}
