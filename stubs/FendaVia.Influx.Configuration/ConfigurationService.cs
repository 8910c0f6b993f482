// Stand-in for the platform's configuration service (registered by the module; nothing of it is called).
namespace FendaVia.Influx.Configuration
{
    public interface IConfigurationService
    {
    }

    public class ConfigurationService : IConfigurationService
    {
        public ConfigurationService()
        {
        }
    }
}
