/*
 * Supplies the application configuration through one parameterless call.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Security;

namespace FendaVia.Influx.WebApi
{
	public interface IApplicationConfigurationProvider
	{
		ApplicationConfiguration GetApplicationConfiguration();
	}
}
