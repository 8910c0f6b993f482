// Stand-in for the platform's identity-server settings. Sign-in is not rebuilt: the options are
// filled by the host from its settings, and an application's client id and API scope are its name.
namespace Lordetro.Em2s.Identity
{
    public class IdentityServerResourceOptions
    {
        public Uri Authority { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationSecret { get; set; }
    }

    public class IdentityApplicationInfo
    {
        private IdentityApplicationInfo(string name)
        {
            Name = name;
            ApplicationClientId = name;
            ApiResourceScopeName = name;
        }

        public string ApplicationClientId { get; }

        public string ApiResourceScopeName { get; }

        public string Name { get; }

        public static IdentityApplicationInfo Get(string applicationName)
        {
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw new ArgumentException("An application name is required.", nameof(applicationName));
            }

            return new IdentityApplicationInfo(applicationName);
        }
    }
}
