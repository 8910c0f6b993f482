/*
 * Exercises the view, menu and dashboard endpoints against a HostFactory host that Start seeds
 * with rain gauge entities and two client files. The first file, mainmenu.json, holds a two-level
 * menu and its view definitions; the second, local.json, is a view addressed by file name. The
 * tests check how view content is reshaped on the way out: the menu title becomes the name,
 * hierarchies and data source types gain a UD prefix, and showInDesigner gets a default. They also
 * check that file-based ids cannot leave the Client folder, how tooltips and labels are built at a
 * given time, and how menu edits, saving and permissions behave.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class ViewsTests
    {
        /// <summary>
        /// Overview, Detail and Docs are menu item ids; the two ...View constants are the ids of
        /// the views shown by the first two items.
        /// </summary>
        private const string Overview = "33333333-3333-3333-3333-333333333333";
        private const string Detail = "44444444-4444-4444-4444-444444444444";
        private const string Docs = "55555555-5555-5555-5555-555555555555";
        private const string OverviewView = "22222222-2222-2222-2222-222222222222";
        private const string DetailView = "66666666-6666-6666-6666-666666666666";
        /// <summary>
        /// GaugeA has a raw rain series and a mnemonic, while GaugeB has only a name.
        /// </summary>
        private const string GaugeA = "11111111-1111-1111-1111-111111111111";
        private const string GaugeB = "11111111-1111-1111-1111-111111111112";

        // Overview (view 2222) with the child Detail (view 6666), and a navigation item Docs.
        private const string MainMenu = @"{""menuItems"":[
 {""id"":""" + Overview + @""",""title"":""Overview"",""order"":1,""viewId"":""" + OverviewView + @""",
  ""children"":[{""id"":""" + Detail + @""",""title"":""Detail"",""order"":1,""viewId"":""" + DetailView + @"""}]},
 {""id"":""" + Docs + @""",""title"":""Docs"",""order"":2,""routerLink"":""/docs""}],
 ""views"":{
 """ + OverviewView + @""":{""name"":""x"",""pages"":[{""hierarchy"":""Sewer"",""widgets"":[{""configuration"":{""chartConfiguration"":{""groups"":[{""series"":[
   {""dataSource"":{""type"":""ScalarTimeSeriesDataSource""}},{""showInDesigner"":false,""dataSource"":{""type"":""Other""}}]}]}}}]}]},
 """ + DetailView + @""":{""pages"":[{""hierarchy"":""Sewer""},{""hierarchy"":""UDRain""}]}}}";

        /// <summary>
        /// The series samples sit at 09:00 (1.5) and 10:00 (2.5), and the tooltip test reads them
        /// at 09:30.
        /// </summary>
        private const string Entities = @"[
 {""$type"":""ScalarTimeSeries"",""id"":""11111111-0000-0000-0000-000000000002"",""name"":""Rain A"",
  ""samples"":[{""time"":""2024-05-01T09:00:00Z"",""value"":1.5,""isValid"":true},{""time"":""2024-05-01T10:00:00Z"",""value"":2.5,""isValid"":true}]},
 {""$type"":""RainGauge"",""id"":""" + GaugeA + @""",""name"":""Gauge A"",""mnemonic"":""GA"",""description"":""North"",""rawRainTimeSeries"":""11111111-0000-0000-0000-000000000002""},
 {""$type"":""RainGauge"",""id"":""" + GaugeB + @""",""name"":""Gauge B""}]";

        /// <summary>
        /// The default user, holding the permission the admin menu endpoints refuse to a user who
        /// lacks it.
        /// </summary>
        private const string Editor = "{\"name\":\"alice\",\"roles\":[\"Operator\"],\"permissions\":[\"WorkspacePublicViewsEdition\"]}";

        /// <summary>
        /// The files are written after the host is built and before any client exists, so
        /// File.WriteAllText relies on the Client folder being there once the host is built.
        /// </summary>
        private static HostFactory Start(string user = Editor)
        {
            var host = new HostFactory(Entities, user);
            File.WriteAllText(Path.Combine(host.DataDirectory, "Client", "mainmenu.json"), MainMenu);
            File.WriteAllText(Path.Combine(host.DataDirectory, "Client", "local.json"),
                "{\"name\":\"Local\",\"pages\":[{\"hierarchy\":\"Sewer\"}],\"dataSource\":{\"type\":\"ScalarTimeSeriesDataSource\"}}");
            return host;
        }

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// Asserting 200 first makes a refused call fail on its status rather than on parsing the
        /// error body.
        /// </summary>
        private static async Task<JToken> PostJson(HttpClient client, string url, string body)
        {
            var response = await client.PostAsync(url, Json(body));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ViewContentGetsMenuTitleDesignerFlagsHierarchyPrefixAndDataSourceNames()
        {
            using var host = Start();
            var client = host.CreateClient();

            // OverviewView's stored name is "x", but its content comes back under the menu title
            // "Overview".
            var view = await PostJson(client, $"api/views/content?viewid={OverviewView}", "{}");
            Assert.Equal("Overview", (string)view["name"]);
            // "Sewer" gains the UD prefix.
            Assert.Equal("UDSewer", (string)view["pages"][0]["hierarchy"]);
            var series = view["pages"][0]["widgets"][0]["configuration"]["chartConfiguration"]["groups"][0]["series"];
            // A series without the flag gets true, while an explicit false is kept.
            Assert.True((bool)series[0]["showInDesigner"]);
            Assert.False((bool)series[1]["showInDesigner"]);
            // ScalarTimeSeriesDataSource gains the prefix, while "Other" is left as it is.
            Assert.Equal("UDScalarTimeSeriesDataSource", (string)series[0]["dataSource"]["type"]);
            Assert.Equal("Other", (string)series[1]["dataSource"]["type"]);

            // A child menu item's view: its title, and every hierarchy prefixed once.
            var child = await PostJson(client, $"api/views/content?viewid={DetailView}", "{}");
            Assert.Equal("Detail", (string)child["name"]);
            Assert.Equal(new[] { "UDSewer", "UDRain" }, child["pages"].Select(p => (string)p["hierarchy"]));

            // The scenario configuration for this view is the literal "{}", and an unknown id
            // gives 500.
            var scenario = await client.GetStringAsync($"api/views/scenario-configuration?viewid={OverviewView}");
            Assert.Equal("{}", scenario);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/views/scenario-configuration?viewid=nope")).StatusCode);
        }

        [Fact]
        public async Task LocalViewFileIsServedAsItIsButOnlyFromTheClientFolder()
        {
            using var host = Start();
            // outside.json sits one level above the Client folder, exactly where "../outside"
            // would reach.
            File.WriteAllText(Path.Combine(host.DataDirectory, "outside.json"), "{\"secret\":1}");
            var client = host.CreateClient();

            // A local file keeps its own name and its unprefixed hierarchy, yet its data source
            // type still gains the UD prefix.
            var local = await PostJson(client, "api/views/content?viewid=local", "{}");
            Assert.Equal("Local", (string)local["name"]);
            Assert.Equal("Sewer", (string)local["pages"][0]["hierarchy"]);
            Assert.Equal("UDScalarTimeSeriesDataSource", (string)local["dataSource"]["type"]);

            // The relative path is refused with 500, and the message calls the id invalid.
            var outside = await client.PostAsync("api/views/content?viewid=../outside", Json("{}"));
            Assert.Equal(HttpStatusCode.InternalServerError, outside.StatusCode);
            Assert.Contains("is not a valid id", await outside.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task EntityDetailsTooltipsAndLabelsComeFromTheEntitiesInInputOrder()
        {
            using var host = Start();
            var client = host.CreateClient();

            var details = await PostJson(client, $"api/views/entityDetails?entity={GaugeA}", "{}");
            Assert.Equal("Gauge A", (string)details["title"]);
            // The gauge's description is the second item of the first section.
            Assert.Equal("North", (string)details["sections"][0]["content"][1]["value"]);

            // GaugeB is listed before GaugeA, which lets the asserts check that the answers keep
            // the input order.
            string query = "{\"TimeContext\":{\"Time\":\"2024-05-01T09:30:00Z\"},\"EntitiesIds\":[\"" + GaugeB + "\",\"" + GaugeA + "\"]}";
            var tooltips = await PostJson(client, "api/views/entityTooltip", query);
            Assert.Equal(new[] { GaugeB, GaugeA }, tooltips.Select(t => (string)t["entityId"]));
            // At 09:30 the raw rain value is 1.5, taken from the 09:00 sample rather than the
            // later 2.5.
            Assert.Equal("1.5", (string)tooltips[1]["tooltipData"].Single(d => (string)d["name"] == "RawRainTimeSeries")["value"]);

            var labels = await PostJson(client, "api/views/entityLabels", query);
            // A label holds the name and then the mnemonic when there is one; GaugeB has none.
            Assert.Equal(new[] { "Gauge B" }, labels[0]["tooltipData"].Select(d => (string)d["value"]));
            Assert.Equal(new[] { "Gauge A", "GA" }, labels[1]["tooltipData"].Select(d => (string)d["value"]));

            // A query without EntitiesIds fails with 500, and the message names the missing field.
            var noIds = await client.PostAsync("api/views/entityTooltip", Json("{\"TimeContext\":{}}"));
            Assert.Equal(HttpStatusCode.InternalServerError, noIds.StatusCode);
            Assert.Contains("EntitiesIds", await noIds.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AdminContentIsSavedWithoutItsNameAndNeverOverALocalFile()
        {
            using var host = Start();
            var client = host.CreateClient();

            // The admin read keeps the stored name "x", but it still shows the prefixed hierarchy.
            var raw = JObject.Parse(await client.GetStringAsync($"api/views/admin/content?viewid={OverviewView}"));
            Assert.Equal("x", (string)raw["name"]);
            Assert.Equal("UDSewer", (string)raw["pages"][0]["hierarchy"]);

            // The child item's view is saved too.
            var save = await client.PostAsync($"api/views/admin/content?viewId={DetailView}",
                Json("{\"content\":\"{\\\"name\\\":\\\"drop me\\\",\\\"pages\\\":[{\\\"hierarchy\\\":\\\"UDFlow\\\"}]}\"}"));
            Assert.Equal(HttpStatusCode.OK, save.StatusCode);
            var saved = JObject.Parse(await client.GetStringAsync($"api/views/admin/content?viewid={DetailView}"));
            Assert.Null(saved["name"]);
            Assert.Equal("UDFlow", (string)saved["pages"][0]["hierarchy"]);

            // Saving over a local view is refused, and local.json still holds its original
            // content.
            var refused = await client.PostAsync("api/views/admin/content?viewId=local", Json("{\"content\":\"{}\"}"));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("Save view is not allowed on local file", await refused.Content.ReadAsStringAsync());
            Assert.Contains("Local", File.ReadAllText(Path.Combine(host.DataDirectory, "Client", "local.json")));

            // An unknown view id is refused with a message that names it; the status code is not
            // checked.
            var unknown = await client.PostAsync($"api/views/admin/content?viewId={Guid.Empty}", Json("{\"content\":\"{}\"}"));
            Assert.Contains($"The view {Guid.Empty} does not exist.", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MainMenuIsEditedAndStartInfoShowsTheChange()
        {
            using var host = Start();
            var client = host.CreateClient();

            // A new view item from the template, echoing its "$type".
            var template = JObject.Parse(await client.GetStringAsync("api/views/admin/create/view"));
            // The view template starts with an empty viewId, and saving it assigns a real one,
            // which is read back below.
            Assert.Equal(Guid.Empty, (Guid)template["viewId"]);
            template["title"] = "Flows";
            template["content"] = "{\"pages\":[]}";
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/views/admin/menuitems", Json(template.ToString()))).StatusCode);

            // The item id comes from the template, so it is known before the item is saved.
            var id = (string)template["id"];
            var item = JObject.Parse(await client.GetStringAsync($"api/views/admin/menuitems/{id}"));
            Assert.Equal("EditViewItem", (string)item["type"]);
            Assert.NotEqual(Guid.Empty, (Guid)item["viewId"]);
            Assert.Equal("{\"pages\":[]}", (string)item["content"]);

            // The menu template is turned into a router link under Overview.
            var link = JObject.Parse(await client.GetStringAsync("api/views/admin/create/menu"));
            link["title"] = "Help";
            link["routerLink"] = "/help";
            link["parentId"] = Overview;
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/views/admin/menuitems", Json(link.ToString()))).StatusCode);
            var help = JObject.Parse(await client.GetStringAsync($"api/views/admin/menuitems/{link["id"]}"));
            Assert.Equal("/help", (string)help["routerLink"]);

            // Docs goes under Overview, right after Detail.
            var move = await client.PostAsync($"api/views/admin/menuitems/move?id={Docs}&parentId={Overview}&previous={Detail}", null);
            Assert.Equal(HttpStatusCode.OK, move.StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"api/views/admin/menuitems/{Detail}")).StatusCode);

            var menu = JArray.Parse(await client.GetStringAsync("api/views/admin/menuitems"));
            // After the move, Docs is no longer at the root.
            Assert.Equal(new[] { "Flows", "Overview" }, menu.Select(m => (string)m["title"]));
            Assert.Equal(new[] { "Help", "Docs" }, menu[1]["children"].Select(m => (string)m["title"]));

            // startInfo serves the edited menu, with Flows in it.
            var start = JObject.Parse(await client.GetStringAsync("api/settings/startInfo"));
            Assert.Contains("Flows", start["applicationConfiguration"]["menuItems"].Select(m => (string)m["title"]));

            // A second delete of Detail fails with 500 and a message saying the item does not
            // exist.
            var again = await client.DeleteAsync($"api/views/admin/menuitems/{Detail}");
            Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
            Assert.Contains("does not exist", await again.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MenuEditingNeedsTheViewsEditionPermission()
        {
            // bob has the Operator role but no permissions.
            using var host = Start("{\"name\":\"bob\",\"roles\":[\"Operator\"],\"permissions\":[]}");
            var client = host.CreateClient();

            // Each write answers 403 for this user.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/views/admin/create/view")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"api/views/admin/menuitems/{Docs}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync($"api/views/admin/content?viewId={OverviewView}", Json("{\"content\":\"{}\"}"))).StatusCode);
            // The menu can still be read, and Docs is still in it, so the refused delete changed
            // nothing.
            Assert.Single(JArray.Parse(await client.GetStringAsync("api/views/admin/menuitems")), m => (string)m["id"] == Docs);
        }

        [Fact]
        public async Task DashboardLayoutIsReadAsItIsFromTheClientFolder()
        {
            using var host = Start();
            // The file ends with a newline, so the exact match below shows that the layout is
            // returned as an unparsed string.
            File.WriteAllText(Path.Combine(host.DataDirectory, "Client", "main.json"), "{\"widgets\":[]}\n");
            var client = host.CreateClient();

            var layout = JObject.Parse(await client.GetStringAsync("api/dashboard/dashboardconfiguration/main"));
            Assert.Equal("{\"widgets\":[]}\n", (string)layout["dashboardDefinition"]);

            // A missing layout file gives 500, with FileNotFoundException in the body.
            var missing = await client.GetAsync("api/dashboard/dashboardconfiguration/missing");
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("FileNotFoundException", await missing.Content.ReadAsStringAsync());
        }
    }
}
