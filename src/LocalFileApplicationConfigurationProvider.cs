using System.IO;
using Newtonsoft.Json;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Reads the application configuration from the application settings file of the client
	/// folder of the data directory; no file gives no configuration.
	/// </summary>
	public class LocalFileApplicationConfigurationProvider : IApplicationConfigurationProvider
	{
		public const string FileName = "applicationSettings.json";

		public ApplicationConfiguration GetApplicationConfiguration()
		{
			var path = Path.Combine(InfluxEnvironment.DataDirectory, SettingsController.ClientFolderName, FileName);
			if (!File.Exists(path))
			{
				return null;
			}

			return JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(path));
		}
	}
}
