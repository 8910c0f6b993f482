// Stand-in for the platform's signed-in user. Sign-in is not rebuilt: the current user is read from
// <DataDirectory>/user.json, e.g. {"name":"alice","firstName":"Alice","roles":["Operator"],"permissions":["Alarms","ViewData"]}.
using FendaVia.Influx;
using Newtonsoft.Json;

namespace Lordetro.Em2s.Application.Authorization
{
    public class CurrentUser
    {
        public const string FileName = "user.json";

        // A user with this role is the administrator (IAuthorizationChecker.IsCurrentUserAdmin).
        public const string AdminRole = "Admin";

        private readonly object gate = new object();
        private string loadedPath;
        private DateTime loadedStamp;
        private UserFile loaded = new UserFile();

        public CurrentUser()
        {
        }

        // The user's permissions are exposed as one profile named after the user.
        public string ProfileName
        {
            get
            {
                var name = Load().Name;
                return string.IsNullOrEmpty(name) ? "anonymous" : name;
            }
        }

        public IReadOnlyCollection<string> Permissions => Load().Permissions;

        public User GetUser()
        {
            var file = Load();
            return new User
            {
                UserName = file.Name ?? string.Empty,
                FirstName = string.IsNullOrEmpty(file.FirstName) ? file.Name ?? string.Empty : file.FirstName,
                Roles = file.Roles.ToArray(),
                Profiles = new[] { new UserProfiles { Profiles = new[] { ProfileName } } }
            };
        }

        public bool HasPermission(string permissionName)
        {
            return !string.IsNullOrEmpty(permissionName) && Load().Permissions.Contains(permissionName, StringComparer.Ordinal);
        }

        public bool IsAdmin()
        {
            return Load().Roles.Contains(AdminRole, StringComparer.OrdinalIgnoreCase);
        }

        // Reads the file again when it changed, so a test can change the user between calls.
        // A missing file (or no data directory) gives an anonymous user with no role and no permission.
        private UserFile Load()
        {
            var directory = InfluxEnvironment.DataDirectory;
            var path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, FileName);
            lock (gate)
            {
                if (path == null || !File.Exists(path))
                {
                    loadedPath = null;
                    loaded = new UserFile();
                    return loaded;
                }

                var stamp = File.GetLastWriteTimeUtc(path);
                if (path != loadedPath || stamp != loadedStamp)
                {
                    UserFile file;
                    try
                    {
                        file = JsonConvert.DeserializeObject<UserFile>(File.ReadAllText(path)) ?? new UserFile();
                    }
                    catch (JsonException e)
                    {
                        throw new InvalidOperationException($"The user settings file '{path}' is not valid: {e.Message}", e);
                    }

                    file.Roles = (file.Roles ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
                    file.Permissions = (file.Permissions ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
                    loaded = file;
                    loadedPath = path;
                    loadedStamp = stamp;
                }

                return loaded;
            }
        }

        private sealed class UserFile
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("firstName")]
            public string FirstName { get; set; }

            [JsonProperty("roles")]
            public List<string> Roles { get; set; } = new List<string>();

            [JsonProperty("permissions")]
            public List<string> Permissions { get; set; } = new List<string>();
        }
    }
}
