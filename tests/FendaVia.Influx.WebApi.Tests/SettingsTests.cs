/*
 * Checks the settings, preferences, identity and notification routes through the in-process host.
 * CreateHost writes a shared setup: entities for a unit, a quantity, a purge strategy, execution
 * records and alice's preferences. It also writes Client files for application settings, the main
 * menu, a theme and a logo, plus a secret.json one level above Client. Tests that need an
 * anonymous caller build a second host whose user has an empty name.
 */
using System.Net;
using FendaVia.Em2s.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Quantity a2 refers to unit a1, and the multi-period simulation lists scenario b1 for
        /// multi display. Alice's preferences select quantity a2.
        /// </summary>
        private const string Entities = @"[
            {""$type"":""Unit"",""Id"":""00000000-0000-0000-0000-0000000000a1"",""Name"":""Cubic metre"",""Symbol"":""m3""},
            {""$type"":""Quantity"",""Id"":""00000000-0000-0000-0000-0000000000a2"",""Name"":""Volume"",""Unit"":""00000000-0000-0000-0000-0000000000a1""},
            {""$type"":""PurgeStrategy"",""Id"":""00000000-0000-0000-0000-0000000000a4"",""Enabled"":true,""ObservedDataRetentionDays"":365},
            {""$type"":""ExecutionRecords"",""Id"":""00000000-0000-0000-0000-0000000000a6"",""Simulations"":[{""Id"":7,""SimulationType"":""MultiPeriod"",""IsAlwaysDisplayed"":true,""MultiScenarioIds"":[""00000000-0000-0000-0000-0000000000b1""]}]},
            {""$type"":""FendaVia.Influx.Users.UserPreferences, Platform.Stubs"",""UserName"":""alice"",""Units"":[{""Id"":""00000000-0000-0000-0000-0000000000a2""}]}]";

        private static HostFactory CreateHost(string userJson = null)
        {
            var host = new HostFactory(Entities, userJson);
            var client = Path.Combine(host.DataDirectory, "Client");
            // Five settings menu items: Reports is for Operator, Tools is for Admin with order 5,
            // and Audit has order 7. The rest have no role or order.
            File.WriteAllText(Path.Combine(client, "applicationSettings.json"),
                @"{""productBrandName"":""City of Springfield"",""menuItems"":[{""title"":""Docs""},{""title"":""Reports"",""roles"":[""Operator""]},{""title"":""Tools"",""roles"":[""Admin""],""order"":5},{""title"":""Audit"",""order"":7},{""title"":""Alerts""}]}");
            // The main menu adds Map with order 1 and an Admin-only item with order 2.
            File.WriteAllText(Path.Combine(client, "mainmenu.json"),
                @"{""menuItems"":[{""id"":""00000000-0000-0000-0000-0000000000c1"",""title"":""Map"",""order"":1},{""id"":""00000000-0000-0000-0000-0000000000c2"",""title"":""Admin"",""order"":2,""roles"":[""Admin""]}]}");
            File.WriteAllText(Path.Combine(client, "theme.json"), @"{""a"":1}");
            File.WriteAllText(Path.Combine(client, "logo.svg"), "<svg/>");
            // Placed outside Client to probe whether file routes let a name climb out of it.
            File.WriteAllText(Path.Combine(host.DataDirectory, "secret.json"), "{}");
            return host;
        }

        [Fact]
        public async Task StartInfoMergesSettingsFileAndFiltersMenuByRole()
        {
            using var host = CreateHost();
            var json = JObject.Parse(await host.CreateClient().GetStringAsync("api/settings/startInfo"));

            Assert.Equal("alice", (string)json["userInfo"]["loginName"]);
            // The Alarms permission in the user file enables alarms, while toolbar tasks stay
            // disabled.
            Assert.True((bool)json["userInfo"]["enableAlarms"]);
            Assert.False((bool)json["userInfo"]["enableToolbarTasks"]);
            Assert.Equal("City of Springfield", (string)json["applicationConfiguration"]["productBrandName"]);
            // The suite name is absent from the settings file, yet it comes back filled.
            Assert.Equal("Aquadvanced", (string)json["applicationConfiguration"]["productSuiteName"]);
            // Order 0 follows the previous item, a set order restarts the count; ties are sorted by title.
            var menu = json["applicationConfiguration"]["menuItems"].Select(m => $"{m["title"]}:{m["order"]}");
            // Worked: alice has only Operator, so Tools and the Admin item drop out. Docs gets 1,
            // Reports follows with 2, Audit restarts at 7 and Alerts follows with 8. Map ties Docs
            // at 1 and sorts after it by title.
            Assert.Equal(new[] { "Docs:1", "Map:1", "Reports:2", "Audit:7", "Alerts:8" }, menu);
            // Quantity formats carry the symbol of the quantity's unit.
            Assert.Equal("m3", (string)json["quantityFormats"][0]["symbol"]);
            // The selected simulation entries come from the scenario ids of the always-displayed
            // simulation.
            Assert.Equal("00000000-0000-0000-0000-0000000000b1", (string)json["selectedSimulationsForMultiDisplay"][0]["entityId"]);
            Assert.False((bool)json["executionConfiguration"]["isOfflineSimulation"]);
        }

        [Fact]
        public async Task SettingsFilesAreServedFromTheClientFolderOnly()
        {
            using var host = CreateHost();
            var client = host.CreateClient();

            // The content type follows the file extension.
            var theme = await client.GetAsync("api/settings/files/theme.json");
            Assert.Equal("application/json", theme.Content.Headers.ContentType.MediaType);
            Assert.Equal(@"{""a"":1}", await theme.Content.ReadAsStringAsync());
            var svg = await client.GetAsync("api/settings/files/logo.svg");
            Assert.Equal("image/svg+xml", svg.Content.Headers.ContentType.MediaType);
            // An encoded ../ that leaves Client and a missing file both end in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/settings/files/..%2Fsecret.json")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/settings/files/missing.json")).StatusCode);

            // The diagram route reads the same Client folder.
            var diagram = await client.GetAsync("api/settings/fluxdiagram/files/theme.json");
            Assert.Equal(@"{""a"":1}", await diagram.Content.ReadAsStringAsync());
            // For the name that leaves Client, this route answers OK with application/binary and
            // an empty body.
            var outside = await client.GetAsync("api/settings/fluxdiagram/files/..%2Fsecret.json");
            Assert.Equal(HttpStatusCode.OK, outside.StatusCode);
            Assert.Equal("application/binary", outside.Content.Headers.ContentType.MediaType);
            Assert.Equal("", await outside.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AppInformationShowsThePurgeStrategy()
        {
            using var host = CreateHost();
            var json = JObject.Parse(await host.CreateClient().GetStringAsync("api/settings/appInformation"));

            // Both values come from the PurgeStrategy entity.
            Assert.True((bool)json["purgeEnabled"]);
            Assert.Equal(365, (int)json["observedDataRetentionDays"]);
        }

        [Fact]
        public async Task UserPreferencesNeedAUserName()
        {
            using (var host = CreateHost())
            {
                var json = JObject.Parse(await host.CreateClient().GetStringAsync("api/userPreferences"));
                // The preferences returned are those stored for alice.
                Assert.Equal("00000000-0000-0000-0000-0000000000a2", (string)json["units"][0]["id"]);
            }

            // A user file with an empty name makes the call unauthorized.
            using (var anonymous = CreateHost(@"{""name"":""""}"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.CreateClient().GetAsync("api/userPreferences")).StatusCode);
            }
        }

        [Fact]
        public async Task IdentitySettingsNeedConfiguredOptions()
        {
            using (var host = CreateHost())
            {
                // Without IdentityServer options, the route answers not found.
                Assert.Equal(HttpStatusCode.NotFound, (await host.CreateClient().GetAsync("api/identity/settings")).StatusCode);
            }

            using var configured = CreateHost();
            // The derived factory adds the three IdentityServer options on top of the base host's
            // settings.
            var client = configured.WithWebHostBuilder(b => b
                .UseSetting("IdentityServer:Authority", "https://id.example/")
                .UseSetting("IdentityServer:ApplicationName", "influx-web")
                .UseSetting("IdentityServer:ApplicationSecret", "s3cret")).CreateClient();
            var json = JObject.Parse(await client.GetStringAsync("api/identity/settings"));
            Assert.Equal("https://id.example/", (string)json["authority"]);
            // The application's secret is not handed to anonymous callers.
            Assert.Equal(JTokenType.Null, json["secret"].Type);
            Assert.Equal("influx-web", (string)json["applicationId"]);
        }

        [Fact]
        public async Task ResaveAllChildEntitiesNeedsAStoredEntity()
        {
            using var host = CreateHost();
            var client = host.CreateClient();

            // An existing entity id succeeds, an id absent from the store ends in a server error,
            // and an anonymous caller is unauthorized.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/settings/resaveallchildentities?entityId=00000000-0000-0000-0000-0000000000a6")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/settings/resaveallchildentities?entityId=00000000-0000-0000-0000-0000000000ff")).StatusCode);

            using var anonymous = CreateHost(@"{""name"":""""}");
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.CreateClient().GetAsync("api/settings/resaveallchildentities?entityId=00000000-0000-0000-0000-0000000000a6")).StatusCode);
        }

        [Fact]
        public async Task NotificationsAnswerTheHandshakeThenWhatWasQueuedAfterIt()
        {
            using var host = CreateHost();
            var client = host.CreateClient();
            const string query = "api/notifications/events?clientIdentifier=3fa85f64-5717-4562-b3fc-2c963f66afa6";

            // tickCount -1 is the handshake and answers with the current tick. After it, a
            // notification is published on the events channel.
            var handshake = JObject.Parse(await client.GetStringAsync(query + "&tickCount=-1&delay=0"));
            var tick = (long)handshake["tickCount"];
            ((NotificationManager)host.Services.GetRequiredService<INotificationManager>()).Publish("events", new Notification { Type = "EventChanged" });

            // Polling from the handshake tick returns what was published after it, together with a
            // higher tick.
            var answer = JObject.Parse(await client.GetStringAsync(query + $"&tickCount={tick}&delay=2000"));
            Assert.True((long)answer["tickCount"] > tick);
            Assert.Equal("EventChanged", (string)answer["notifications"][0]["type"]);
            // A tick that is not a number ends in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync(query + "&tickCount=abc&delay=0")).StatusCode);
        }
    }
}
