/*
 * Runs the web application in-process for tests. Each factory creates its own temporary directory
 * holding an empty Client folder, an entities file and a user file, and passes that directory to
 * the host as its DataDirectory setting. Test parallelization is switched off for the whole
 * assembly.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Hosting;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FendaVia.Influx.WebApi.Tests
{
    // Starts the example host in-process on a data directory the test writes.
    public sealed class HostFactory : WebApplicationFactory<Program>
    {
        public HostFactory(string entitiesJson = "[]", string userJson = null)
        {
            DataDirectory = Directory.CreateTempSubdirectory("webapi-tests-").FullName;
            Directory.CreateDirectory(Path.Combine(DataDirectory, "Client"));
            File.WriteAllText(Path.Combine(DataDirectory, "entities.json"), entitiesJson);
            // With no userJson the user is alice, with the Operator role and the Alarms
            // permission.
            File.WriteAllText(Path.Combine(DataDirectory, "user.json"),
                userJson ?? "{\"name\":\"alice\",\"firstName\":\"Alice\",\"roles\":[\"Operator\"],\"permissions\":[\"Alarms\"]}");
        }

        public string DataDirectory { get; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("DataDirectory", DataDirectory);
        }
    }
}
