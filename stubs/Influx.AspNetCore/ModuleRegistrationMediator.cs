// Stand-in for the platform's module registration mediator: the names of the client modules that
// the host activated while loading modules.
namespace Influx.AspNetCore
{
    public static class ModuleRegistrationMediator
    {
        private static readonly object Gate = new object();
        private static readonly List<string> Names = new List<string>();

        public static IEnumerable<string> ClientModulesNames
        {
            get
            {
                lock (Gate)
                {
                    return Names.ToArray();
                }
            }
        }

        // Called by the module loader for each client module it activates.
        public static void RegisterClientModule(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A client module name is required.", nameof(name));
            }

            lock (Gate)
            {
                if (!Names.Contains(name, StringComparer.Ordinal))
                {
                    Names.Add(name);
                }
            }
        }
    }
}
