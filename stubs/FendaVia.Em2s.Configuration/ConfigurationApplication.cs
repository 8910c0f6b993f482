// Stand-in for the platform's configuration application: the application contract entities validate against
// and the module setup that adds a module's configuration services to the host's service collection.
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Configuration
{
    public interface IConfigurationApplication
    {
    }

    // The running configuration application (one per host).
    public class ConfigurationApplication : IConfigurationApplication
    {
    }

    public class ConfigurationApplicationModuleSetup
    {
        private readonly IServiceCollection services;

        public ConfigurationApplicationModuleSetup(IServiceCollection services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public void RegisterService<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            services.AddSingleton<TService, TImplementation>();
        }
    }
}
