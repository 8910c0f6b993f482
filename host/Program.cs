// Example host: does the platform's part for the web API module. It creates the in-memory platform (stubs/), loads
// WebApiModule the way the platform does, registers the one shared AsyncFileProcessor (started with the host) and
// serves the API. Settings: DataDirectory (default host/data), TempDirectory, --urls.
using FendaVia.Em2s;
using FendaVia.Influx.Hosting;
using FendaVia.Influx.WebApi;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<AsyncFileProcessor>();
builder.Services.AddSingleton<IAsyncFileProcessor>(sp => sp.GetRequiredService<AsyncFileProcessor>());
builder.Services.AddSingleton<IService>(sp => sp.GetRequiredService<AsyncFileProcessor>());
InfluxPlatformHost.Build(builder, new WebApiModule()).Run();

public partial class Program
{
}
