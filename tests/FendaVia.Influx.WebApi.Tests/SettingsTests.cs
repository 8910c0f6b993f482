using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task StartInfoGivesTheCurrentUserAndItsPermissions()
        {
            using var host = new HostFactory();
            var json = JObject.Parse(await host.CreateClient().GetStringAsync("api/settings/startInfo"));

            Assert.Equal("alice", (string)json["userInfo"]["loginName"]);
            Assert.True((bool)json["userInfo"]["enableAlarms"]);
            Assert.False((bool)json["userInfo"]["enableToolbarTasks"]);
            Assert.Equal("Urban Drainage", (string)json["applicationConfiguration"]["productBrandName"]);
        }
    }
}
