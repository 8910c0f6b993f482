// Stand-in for the platform's module registration mediator: the names of the client modules that
// the host activated while loading modules (the example host activates none).
namespace Influx.AspNetCore
{
    public static class ModuleRegistrationMediator
    {
        public static IEnumerable<string> ClientModulesNames => Array.Empty<string>();
    }
}
