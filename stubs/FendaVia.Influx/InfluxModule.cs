// Stand-in for the platform's module base: a module adds its services in the two Setup calls and configures MVC
// and the request pipeline in the two hooks. The public ConfigureMvc / ConfigurePipeline let the host call the
// protected hooks the way the platform's module loader does.
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using Lordetro.Em2s.Application.Web;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Influx
{
    public abstract class InfluxModule
    {
        public virtual void Setup(ExecutionApplicationModuleSetup setup)
        {
        }

        public virtual void Setup(ConfigurationApplicationModuleSetup setup)
        {
        }

        public void ConfigureMvc(IMvcBuilder builder)
        {
            OnConfigureMvc(builder);
        }

        public void ConfigurePipeline(ApplicationPipelineConfigurationContext context)
        {
            OnConfigurePipeline(context);
        }

        protected virtual void OnConfigureMvc(IMvcBuilder builder)
        {
        }

        protected virtual void OnConfigurePipeline(ApplicationPipelineConfigurationContext context)
        {
        }
    }

    // The platform's core module, which the web API module depends on. The platform services it would bring are
    // the in-memory stand-ins, which the host registers itself; the module adds nothing more.
    public class InfluxCoreModule : InfluxModule
    {
    }
}
