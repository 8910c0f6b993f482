/*
 * Integration tests of the api/data endpoints against one host built by DataModelHost and shared
 * through an xUnit class fixture. Every test in DataModelTests therefore sees the same entities
 * and any state another test has written, such as a started task or a forcing rule. DataModelHost
 * assembles the seed JSON from small builders and starts HostFactory with a user holding ViewData
 * and EventsViewer. It also puts a run directory with two files under the host's data directory
 * for the model details and zip endpoints. Get and Post prefix every path with api/data/: Get
 * parses the body and throws through GetStringAsync on a non-success status, while Post returns
 * the raw response for status checks.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // One host for the data model jobs: area A holds station S1 (with flow series F and a critical event), gauge G1
    // (rain series R in inches) and station S0 (no series).
    public sealed class DataModelHost : IDisposable
    {
        /// <summary>
        /// Puts n in decimal, zero-padded to 12 digits: G(10) gives …000000000010 and G(13) gives
        /// …000000000013, unlike the hex G of DataEditImportTests.
        /// </summary>
        public static string G(int n) => $"d0000000-0000-0000-0000-{n:D12}";

        /// <summary>
        /// One entity object followed by a comma, so entities can be concatenated; the last comma
        /// is trimmed before the closing bracket.
        /// </summary>
        private static string E(string type, int id, string name, string more = "") =>
            $"{{\"$type\":\"{type}\",\"Id\":\"{G(id)}\",\"Name\":\"{name}\"{more}}},";

        /// <summary>
        /// Two valid samples at 10:00 and 10:05, appended to a series' fields.
        /// </summary>
        private static string Samples(double a, double b) =>
            $",\"Samples\":[{{\"Time\":\"2024-05-01T10:00:00Z\",\"Value\":{a},\"IsValid\":true}},{{\"Time\":\"2024-05-01T10:05:00Z\",\"Value\":{b},\"IsValid\":true}}]";

        public DataModelHost()
        {
            // The inch symbol is a single double quote, escaped for C# and JSON, which shows in
            // the snapshot's displayValue. Gauge G1 (13) points its RawRainTimeSeries at Rain G1
            // (14), which the TotalRain indicator sums. The event marks Station S1 critical.
            // ExecutionRecords holds one Base and two MultiPeriod simulations, runs 5 and 6, and
            // the options of task G(20), and Sewer 50's conduit reads Level B1 (41).
            var entities = "[" + E("Unit", 1, "m3/s", ",\"Symbol\":\"m³/s\"") + E("Unit", 2, "l/s", ",\"Symbol\":\"l/s\",\"Factor\":0.001")
                + E("Unit", 4, "inch", ",\"Symbol\":\"\\\"\"")
                + E("Quantity", 3, "Flow", $",\"Unit\":\"{G(1)}\",\"DisplayConfiguration\":{{\"DisplayUnit\":\"{G(2)}\"}}")
                + E("Quantity", 5, "Rain", $",\"Unit\":\"{G(4)}\"")
                + E("CollectionSystem", 10, "Area A")
                + E("Station", 11, "Station S1", $",\"Parent\":\"{G(10)}\"")
                + E("ScalarTimeSeries", 12, "Flow S1", $",\"Parent\":\"{G(11)}\",\"Quantity\":\"{G(3)}\"" + Samples(1, 2))
                + E("RainGauge", 13, "Gauge G1", $",\"Parent\":\"{G(10)}\",\"RawRainTimeSeries\":\"{G(14)}\"")
                + E("ScalarTimeSeries", 14, "Rain G1", $",\"Parent\":\"{G(13)}\",\"Quantity\":\"{G(5)}\"" + Samples(0.5, 0.75))
                + E("Station", 15, "Station S0", $",\"Parent\":\"{G(10)}\"")
                + $"{{\"$type\":\"FendaVia.Influx.Events.Event, Platform.Stubs\",\"Id\":1,\"Entity\":\"{G(11)}\",\"Severity\":\"Critical\",\"Status\":\"New\",\"DetectedTime\":\"2024-05-01T09:00:00Z\",\"StartTime\":\"2024-05-01T09:00:00Z\"}},"
                + "{\"$type\":\"FendaVia.Influx.Indicators.InstantIndicator, Platform.Stubs\",\"Name\":\"TotalRain\",\"EntityType\":\"RainGauge\",\"TimeSeries\":\"RawRainTimeSeries\",\"Aggregation\":\"Sum\",\"LocalizableTitle\":\"Total rain\"},"
                + "{\"$type\":\"ExecutionRecords\",\"Simulations\":[{\"Id\":0,\"SimulationType\":\"Base\"},{\"Id\":1,\"SimulationType\":\"MultiPeriod\"},{\"Id\":2,\"SimulationType\":\"MultiPeriod\"}],"
                + "\"ModelExecutions\":[{\"Id\":5,\"Name\":\"Run 5\",\"SystemStartTime\":\"2024-05-01T10:00:00Z\",\"SystemEndTime\":\"2024-05-01T10:02:00Z\",\"Messages\":\"ok\",\"UseFileStorage\":true,\"RunDirectory\":\"runs/5\"},"
                + "{\"Id\":6,\"Name\":\"Run 6\",\"Scenario\":\"Storm\",\"SystemStartTime\":\"2024-05-01T11:00:00Z\",\"SystemEndTime\":\"2024-05-01T11:01:00Z\",\"Errors\":\"solver failed\"}],"
                + $"\"TaskOptions\":{{\"{G(20)}\":{{\"Horizon\":\"06:00:00\"}}}}}},"
                + E("DataEditForm", 30, "Daily readings")
                + E("Em2sWebApiDataConnector", 40, "Connector B") + E("InfluxDataConnector", 42, "Connector A")
                + E("ScalarTimeSeries", 41, "Level B1", $",\"Parent\":\"{G(40)}\"" + Samples(3, 3.5))
                + E("Sewer", 50, "Main sewer", $",\"Conduits\":[{{\"Name\":\"C1\",\"EndDistance\":100,\"WaterLevelTimeSeriesId\":\"{G(41)}\"}}]").TrimEnd(',') + "]";
            // The user has ViewData and EventsViewer and no roles.
            Host = new HostFactory(entities, "{\"name\":\"alice\",\"roles\":[],\"permissions\":[\"ViewData\",\"EventsViewer\"]}");
            // Matches the runs/5 RunDirectory of run 5; run 6 has none.
            var run = Directory.CreateDirectory(Path.Combine(Host.DataDirectory, "runs", "5")).FullName;
            // 1 MiB of zeros plus the 8-byte model.xml, which the details test expects reported as
            // sizeMb 1.0.
            File.WriteAllBytes(Path.Combine(run, "run.log"), new byte[1024 * 1024]);
            File.WriteAllText(Path.Combine(run, "model.xml"), "<model/>");
            // Created once; every test in the class reuses this client and host.
            Client = Host.CreateClient();
        }

        public HostFactory Host { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// Throws through GetStringAsync on a non-success status, so Get suits only calls expected
        /// to succeed.
        /// </summary>
        public async Task<JToken> Get(string url) => JToken.Parse(await Client.GetStringAsync("api/data/" + url));

        public async Task<HttpResponseMessage> Post(string url, string json) =>
            await Client.PostAsync("api/data/" + url, new StringContent(json, Encoding.UTF8, "application/json"));

        /// <summary>
        /// Disposing the fixture disposes the host, and xUnit does this once after the class's last
        /// test.
        /// </summary>
        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// xUnit creates one DataModelHost for all tests of this class and runs them one at a time, so
    /// each test must allow for what earlier ones changed.
    /// </summary>
    public class DataModelTests : IClassFixture<DataModelHost>
    {
        private readonly DataModelHost h;

        public DataModelTests(DataModelHost host)
        {
            h = host;
        }

        private static string G(int n) => DataModelHost.G(n);

        [Fact]
        public async Task HierarchyLevelGivesTheChildrenOfTheParentOrTheRoots()
        {
            var children = await h.Get($"hierarchies/UDEntity?parent={G(10)}");
            // Children of Area A, in the seed's order.
            Assert.Equal(new[] { "Station S1", "Gauge G1", "Station S0" }, children.Select(n => (string)n["name"]));
            Assert.Equal(G(11), (string)children[0]["entityId"]);
            // S1 holds Flow S1, while S0 holds nothing.
            Assert.True((bool)children[0]["hasChildren"]);
            Assert.False((bool)children[2]["hasChildren"]);

            var roots = await h.Get("hierarchies/UDEntity?primary=true");
            // Area A has no parent, so it is among the roots; S1 is not.
            Assert.Contains(roots, n => (string)n["id"] == G(10));
            Assert.DoesNotContain(roots, n => (string)n["id"] == G(11));
        }

        [Fact]
        public async Task NodeElementsKeepEntitiesWithSeriesNavigationNodesFirstWithTheirEventCounts()
        {
            var body = $"{{\"entityId\":\"{G(10)}\",\"timeContext\":{{\"queryTime\":\"2024-05-01T15:00:00Z\"}}}}";
            // Elements under Area A at 15:00.
            var elements = JArray.Parse(await (await h.Post("node/elements", body)).Content.ReadAsStringAsync());

            // Station S0, with no series, is left out.
            Assert.Equal(new[] { "Station S1", "Gauge G1" }, elements.Select(e => (string)e["name"]));
            // The one Critical, New event is on S1.
            Assert.Equal(1, (int)elements[0]["criticalEvents"]);
            Assert.True((bool)elements[0]["isNavigationNode"]);
            Assert.Equal(0, (int)elements[1]["criticalEvents"]);
        }

        [Fact]
        public async Task SnapshotIsValidJsonWhateverTheCriteriaYield()
        {
            // Four criteria: the gauge itself, the children of S0 (none), an unknown id 99, and
            // the children of Area A (three).
            var body = $"{{\"timeContext\":{{\"queryTime\":\"2024-05-01T10:07:00Z\"}},\"criterias\":[{{\"entityId\":\"{G(13)}\",\"queryDepth\":0}},"
                + $"{{\"parentId\":\"{G(15)}\",\"queryDepth\":0}},{{\"entityId\":\"{G(99)}\",\"queryDepth\":0}},{{\"parentId\":\"{G(10)}\",\"queryDepth\":0}}]}}";
            var response = await h.Post("entities/instantsnapshot", body);
            var items = JArray.Parse(await response.Content.ReadAsStringAsync());

            // The childless parent and the unknown entity add nothing; a parent with several children gives an array.
            Assert.Equal(2, items.Count);
            // At 10:07 the latest rain sample is the 10:05 value 0.75, shown with the inch symbol.
            var rain = items[0]["rawRainTimeSeries"];
            Assert.Equal(0.75, (double)rain["value"]);
            Assert.Equal("0.75 \"", (string)rain["displayValue"]);
            // The Area A criterion yields one array of its three children.
            Assert.Equal(new[] { "Station S1", "Gauge G1", "Station S0" }, items[1].Select(e => (string)e["name"]));

            // Before the series' first sample the sample is missing.
            var early = JArray.Parse(await (await h.Post("entities/instantsnapshot", $"{{\"timeContext\":{{\"queryTime\":\"2024-05-01T09:00:00Z\"}},\"criterias\":[{{\"entityId\":\"{G(13)}\",\"queryDepth\":0}}]}}")).Content.ReadAsStringAsync());
            // At 09:00 the series has no sample yet, since its first is at 10:00.
            Assert.Equal(JTokenType.Null, early[0]["rawRainTimeSeries"]["value"].Type);
            Assert.True((bool)early[0]["rawRainTimeSeries"]["isMissing"]);

            var noTime = await h.Post("entities/instantsnapshot", "{\"criterias\":[]}");
            // With no timeContext the call fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, noTime.StatusCode);
        }

        [Fact]
        public async Task InstantIndicatorAggregatesThePeriodAndLeavesOutNamesWithoutValue()
        {
            // Period 10:00 to 10:10 on the given day of May; only day 01 holds samples.
            string Body(string day) => $"{{\"entityId\":\"{G(13)}\",\"indicatorNames\":[\"TotalRain\"],\"startTime\":\"2024-05-{day}T10:00:00Z\",\"endTime\":\"2024-05-{day}T10:10:00Z\"}}";
            var result = JArray.Parse(await (await h.Post("entities/instantindicator", Body("01"))).Content.ReadAsStringAsync());

            Assert.Equal("Total rain", (string)result.Single()["visualName"]);
            // Sum of Rain G1 over the period: 0.5 + 0.75 = 1.25.
            Assert.Equal(1.25, (double)result[0]["value"]["value"]["value"]);
            // On day 02 there are no samples, so TotalRain gets no value and is left out.
            Assert.Empty(JArray.Parse(await (await h.Post("entities/instantindicator", Body("02"))).Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task AvailableUnitsAreTheStorageAndDisplayUnits()
        {
            var units = await h.Get($"available-unit/{G(3)}");
            // Flow's storage unit m³/s comes first, then its display unit l/s.
            Assert.Equal(new[] { "m³/s", "l/s" }, units.Select(u => (string)u["symbol"]));
            Assert.True((bool)units[1]["isDisplayUnit"]);
        }

        [Fact]
        public async Task TaskStartsWithItsOptionsAndStops()
        {
            // The seeded options of G(20), with Horizon 06:00, come back with a $type property.
            var options = await h.Client.GetStringAsync($"api/data/task/options/{G(20)}");
            Assert.Contains("\"$type\":", options);
            // Starting overrides Horizon with 12:00.
            Assert.Equal(HttpStatusCode.OK, (await h.Post($"task/start/{G(20)}", "{\"Horizon\":\"12:00:00\"}")).StatusCode);

            var run = (await h.Get("task")).Single(t => (string)t["taskId"] == G(20));
            Assert.Equal("Started", (string)run["status"]);
            // The options now read 12:00:00, so the start kept the options it was given.
            Assert.Equal("12:00:00", (string)(await h.Get($"task/options/{G(20)}"))["Horizon"]);

            // Stop takes the run's id, not the task id.
            await h.Client.GetAsync($"api/data/task/stop/{run["id"]}");
            Assert.Equal("Cancelled", (string)(await h.Get("task")).Single(t => (int)t["id"] == (int)run["id"])["status"]);
            // A non-numeric run id gives 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await h.Client.GetAsync("api/data/task/stop/abc")).StatusCode);
        }

        [Fact]
        public async Task ModelHistoryListsBaseRunsBlankedAndTheFilteredListMarksErrors()
        {
            const string period = "startTime=2024-05-01T00:00:00Z&endTime=2024-05-02T00:00:00Z";
            var models = await h.Get("models?" + period);
            // Only base-simulation runs are listed, here run 5, with its messages returned empty
            // though run 5 holds ok.
            Assert.Equal(5, (long)models.Single()["id"]);
            Assert.Equal("", (string)models[0]["messages"]);

            var filtered = await h.Get("filtered-execution-models?" + period);
            // The filtered list holds both runs, 6 (started 11:00) before 5 (started 10:00).
            Assert.Equal(new[] { 6L, 5L }, filtered.Select(m => (long)m["id"]));
            // Run 6 has errors, so it is marked red.
            Assert.Equal("red", (string)filtered[0]["iconColor"]);
            Assert.Equal("", (string)filtered[1]["iconColor"]);

            // Two non-base simulations bring the scenario column.
            var columns = (await h.Get("filtered-execution-models-datatable"))["columns"];
            // Ten columns, with Scenario at index 4.
            Assert.Equal(10, columns.Count());
            Assert.Equal("Scenario", (string)columns[4]["field"]);
        }

        [Fact]
        public async Task ModelDetailsAndZipComeFromTheRunDirectory()
        {
            var details = await h.Get("models/details?id=5");
            Assert.Equal("ok", (string)details["messages"]);
            Assert.Equal(1.0, (double)details["sizeMb"]);
            // Run 6 has no run directory, so its details give 404.
            Assert.Equal(HttpStatusCode.NotFound, (await h.Client.GetAsync("api/data/models/details?id=6")).StatusCode);

            var zip = await h.Client.GetAsync("api/data/models/downloadzip?idModel=5");
            // The archive is named after the run id; the header value may be quoted, hence the
            // Trim.
            Assert.Equal("5.zip", zip.Content.Headers.ContentDisposition.FileName.Trim('"'));
            using var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync());
            // The entries are the two files of the run directory, compared after sorting by name.
            Assert.Equal(new[] { "model.xml", "run.log" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));

            var missing = await h.Client.GetAsync("api/data/models/downloadzip?idModel=9");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            // An unknown run gives 404 with this exact text.
            Assert.Equal("Cannot found zip for the specified model.", await missing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DataFormsAreListedAndFoundById()
        {
            Assert.Equal("Daily readings", (string)(await h.Get("dataforms")).Single()["name"]);
            // The form found by id carries that id.
            Assert.Equal(G(30), (string)(await h.Get($"dataforms/{G(30)}"))["id"]);
        }

        [Fact]
        public async Task ForcingRulesAreAddedListedAndRemoved()
        {
            // Adds rule G(60) on Flow S1.
            await h.Post("edition/validationRule", $"{{\"id\":\"{G(60)}\",\"timeSeriesId\":\"{G(12)}\",\"comment\":\"fouled\"}}");
            // Single holds because no other test here adds rules; a rule left by another test
            // would break it.
            Assert.Equal("fouled", (string)(await h.Get("edition/validationRule")).Single()["comment"]);
            Assert.True((bool)await h.Get("hasForcingValues"));

            await h.Client.DeleteAsync($"api/data/edition/validationRule?id={G(60)}");
            // After deleting by id, no forcing values remain.
            Assert.False((bool)await h.Get("hasForcingValues"));
        }

        [Fact]
        public async Task ConnectorsAreSortedByNameAndListTheirSeries()
        {
            var connectors = await h.Get("getConnectors");
            // Seeded as B then A, so the answer is sorted by name.
            Assert.Equal(new[] { "Connector A", "Connector B" }, connectors.Select(c => (string)c["name"]));
            // The connector id is passed as id=… inside the path, and its one child series is
            // Level B1.
            Assert.Equal("Level B1", (string)(await h.Get($"getConnector/id={G(40)}")).Single()["name"]);
        }

        [Fact]
        public async Task SewerProfileReadsLevelsAtTheTimeAndAnUnknownSewerIs404()
        {
            var profile = await h.Get($"sewer?id={G(50)}&time=2024-05-01T10:01:00Z");
            Assert.Equal("Main sewer", (string)profile["name"]);
            // Level B1 has 3 at 10:00 and 3.5 at 10:05, so at 10:01 the level is 3.
            Assert.Equal(3.0, (double)profile["sections"][0]["waterLevel"]);

            var missing = await h.Client.GetAsync($"api/data/sewer?id={G(51)}&time=2024-05-01T10:00:00Z");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            // The 404 body names the missing id G(51).
            Assert.Contains(G(51), await missing.Content.ReadAsStringAsync());
        }
    }
}
