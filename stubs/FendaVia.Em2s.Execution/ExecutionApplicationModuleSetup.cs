// Stand-in for the platform's execution module setup: adds a module's entity-store services to the host's
// service collection. There is one entity store, so a per-store service is one instance.
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Execution
{
    public class ExecutionApplicationModuleSetup
    {
        private readonly IServiceCollection services;

        public ExecutionApplicationModuleSetup(IServiceCollection services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public void RegisterEntityStoreService<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            services.AddSingleton<TService, TImplementation>();
        }
    }
}
