/*
 * Integration tests for the api/data endpoints, each run against its own host seeded with the
 * Entities JSON. Request bodies are built from the Source and Legacy helpers and sent through
 * Post, which checks for success and parses the reply. Tests that expect a failure use an ErrorLog
 * client instead. Its Refused asserts a 500 and returns the exception the host logged last.
 * ErrorLog is registered as a logger provider on the host built for that client, so its list fills
 * while the server handles requests and is read only after the response has arrived.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // Keeps the exceptions the host logs, so that the cause of a 500 can be checked.
    internal sealed class ErrorLog : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Exceptions in the order they were logged. Request handling adds to the list while the
        /// test reads it, so every access goes through a lock on the list itself.
        /// </summary>
        private readonly List<Exception> errors = new List<Exception>();

        // A client of the host whose logged exceptions this log keeps.
        public HttpClient Client(HostFactory host) =>
            host.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(this))).CreateClient();

        // Posts, expects a 500 and gives the exception the host logged for it.
        public async Task<Exception> Refused(HttpClient client, string url, string json)
        {
            var response = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            // The status is checked first, so a request that did not fail stops the test before
            // any logged exception is read.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            lock (errors)
            {
                // The newest entry is taken as the one this request caused, which holds while a
                // client sends one request at a time. If nothing has been logged, Last throws
                // InvalidOperationException.
                return errors.Last();
            }
        }

        /// <summary>
        /// One instance serves every category, so exceptions from any part of the host end up in
        /// the same list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        /// <summary>
        /// Scopes are not tracked, so there is nothing to return.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Error and Critical count as enabled.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only entries that carry an exception are kept; an error message without one leaves
            // no trace here.
            if (exception != null)
            {
                lock (errors)
                {
                    errors.Add(exception);
                }
            }
        }

        /// <summary>
        /// The provider holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // api/data reads through client data sources, the synchronised table, raw values, save now and sample import.
    public class DataReadTests
    {
        /// <summary>
        /// F and G are the two series, North is the rain area and Cm is the centimetre unit, all
        /// matching ids in Entities. Period covers 09:00 to 11:00, so every sample of F and G falls
        /// inside it.
        /// </summary>
        private const string F = "20000000-0000-0000-0000-000000000101", G = "20000000-0000-0000-0000-000000000102";
        private const string North = "20000000-0000-0000-0000-000000000201", Cm = "20000000-0000-0000-0000-000000000002";
        private const string Period = "\"startTime\":\"2024-05-01T09:00:00Z\",\"endTime\":\"2024-05-01T11:00:00Z\"";

        // F: 10:00 = 1 (raw), 10:05 = 2 raw corrected to 2.2 by the user; G: 10:05 = 5, 10:10 = 6; both in mm.
        private const string Entities = """
            [{"$type":"Unit","Id":"20000000-0000-0000-0000-000000000001","Symbol":"mm","Factor":0.001},
             {"$type":"Unit","Id":"20000000-0000-0000-0000-000000000002","Symbol":"cm","Factor":0.01},
             {"$type":"Quantity","Id":"20000000-0000-0000-0000-000000000010","Name":"Rain depth","Unit":"20000000-0000-0000-0000-000000000001"},
             {"$type":"ScalarTimeSeries","Id":"20000000-0000-0000-0000-000000000101","Name":"Rain North","Quantity":"20000000-0000-0000-0000-000000000010",
              "Samples":[{"Time":"2024-05-01T10:00:00Z","Value":1,"IsValid":true},{"Time":"2024-05-01T10:05:00Z","Value":2,"IsValid":true},
                         {"Time":"2024-05-01T10:05:00Z","Value":2.2,"IsValid":true,"Status":"User"}]},
             {"$type":"ScalarTimeSeries","Id":"20000000-0000-0000-0000-000000000102","Name":"Rain South","Quantity":"20000000-0000-0000-0000-000000000010",
              "Samples":[{"Time":"2024-05-01T10:05:00Z","Value":5,"IsValid":true},{"Time":"2024-05-01T10:10:00Z","Value":6,"IsValid":true}]},
             {"$type":"ModellingCatchmentCollection","Id":"20000000-0000-0000-0000-000000000200","Name":"Catchments"},
             {"$type":"RainArea","Id":"20000000-0000-0000-0000-000000000201","Name":"North","Parent":"20000000-0000-0000-0000-000000000200",
              "RawRainTimeSeries":"20000000-0000-0000-0000-000000000101","Polygon":{"ExteriorRing":[{"Latitude":45.1,"Longitude":5.0},{"Latitude":45.0,"Longitude":5.1}]}}]
            """;

        /// <summary>
        /// Wraps the given fields in an object whose dataSourceTypeName picks the kind of source,
        /// for example {"dataSourceTypeName":"TableDataSource","timeSeriesIds":[…]}.
        /// </summary>
        private static string Source(string type, string fields) => $"{{\"dataSourceTypeName\":\"{type}\",{fields}}}";

        private static string Legacy(string id) => Source("ScalarTimeSeriesDataSourceLegacy", $"\"timeSeriesId\":\"{id}\"");

        private static async Task<JToken> Post(HttpClient client, string url, string json)
        {
            var response = await client.PostAsync("api/data/" + url, new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            // An empty body (for example from save now) comes back as null instead of a parse
            // error.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Each sample's value.value as a number; a null sample stays null, so gaps in synchronised
        /// rows can be compared by position.
        /// </summary>
        private static double?[] Values(JToken samples) => samples.Select(s => s.Type == JTokenType.Null ? null : (double?)s["value"]["value"]).ToArray();

        [Fact]
        public async Task DataSourceReadsComputeFromTheStoredSamples()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();
            const string At = "\"timeContext\":{\"queryTime\":\"2024-05-01T10:07:00Z\"}";

            var instant = await Post(client, "datasamples/scalar/instant/double", $"{{\"dataSources\":[{Legacy(F)}],{At}}}");
            // At 10:07 the latest sample of F is at 10:05, where the user correction 2.2 wins over
            // the raw 2.
            Assert.Equal(new double?[] { 2.2 }, Values(instant[0]["data"]));

            var properties = await Post(client, "entities/properties", $"{{\"dataSource\":{Source("EntityPropertiesDataSource", $"\"entityId\":\"{North}\"")}}}");
            Assert.Equal("North", (string)properties["Name"]);

            var table = await Post(client, "datasamples/sources/table", $"{{{Period},\"dataSource\":{Source("TableDataSource", $"\"timeSeriesIds\":[\"{F}\",\"{G}\"]")}}}");
            // F and G together have three distinct times: 10:00, 10:05 and 10:10. The first row is
            // 1 for F and null for G, which has no sample at 10:00.
            Assert.Equal(3, table["times"].Count());
            Assert.Equal(new double?[] { 1, null }, table["values"][0].Select(v => v.Type == JTokenType.Null ? null : (double?)v["value"]));

            var vectors = await Post(client, "datasamples/scalar/Vector2D", $"{{{Period},\"dataSources\":[{Source("Vector2DDataSource", $"\"xTimeSeriesId\":\"{F}\",\"yTimeSeriesId\":\"{G}\"")}]}}");
            var pair = Assert.Single(vectors[0]["data"]);
            // Only 10:05 has both an x sample from F and a y sample from G, so exactly one pair
            // comes back: (2.2, 5).
            Assert.Equal((2.2, 5d), ((double)pair["value"]["x"]["value"], (double)pair["value"]["y"]["value"]));

            var named = await Post(client, "datasamples/namedvalues/double", $"{{{At},\"dataSource\":{Source("NamedValuesDataSource", $"\"entityId\":\"{North}\",\"timeSeriesNames\":[\"RawRainTimeSeries\"]")}}}");
            Assert.Equal(2.2, (double)named[0]["value"]["value"]);

            var collection = await Post(client, "timeseries", $"{{\"entityId\":\"{North}\",{At},\"dataSource\":{Source("TimeSeriesCollectionDataSource", "\"period\":\"01:00:00\"")}}}");
            // With a one-hour period and a query time of 10:07, the window covers F's samples at
            // 10:00 and 10:05, giving 1 and the corrected 2.2.
            Assert.Equal(new double?[] { 1, 2.2 }, Values(Assert.Single(collection)["data"]));

            var areas = await Post(client, "datasamples/geometries", $"{{{At},\"dataSource\":{Source("AreaDataSource", "\"parentId\":\"20000000-0000-0000-0000-000000000200\",\"timeSeriesName\":\"RawRainTimeSeries\"")}}}");
            Assert.Equal("North", (string)Assert.Single(areas["geometries"])["name"]);
            // Values are keyed by the area id, and the value is read from North's
            // RawRainTimeSeries, which is F.
            Assert.Equal(2.2, (double)areas["values"][North]["value"]);
        }

        [Fact]
        public async Task SourcesOfAnotherTypeAreSkippedOrRefused()
        {
            using var host = new HostFactory(Entities);
            var log = new ErrorLog();
            var client = log.Client(host);
            var table = Source("TableDataSource", $"\"timeSeriesIds\":[\"{F}\"]");

            // A table source sent to the instant and raw reads is skipped and yields an empty
            // array, not an error.
            Assert.Empty(await Post(client, "datasamples/scalar/instant/double", $"{{\"dataSources\":[{table}]}}"));
            Assert.Empty(await Post(client, "datasamples/scalar/double/raw", $"{{{Period},\"dataSources\":[{table}]}}"));
            // Refused does not add the api/data/ prefix, so the full path is given here.
            var refused = await log.Refused(client, "api/data/datasamples/geometries", $"{{\"dataSource\":{table}}}");
            Assert.Equal("Invalid data source.", Assert.IsType<InvalidOperationException>(refused).Message);
            // The timeseries endpoint fails on the same source with a cast error instead of the
            // explicit message.
            Assert.IsType<InvalidCastException>(await log.Refused(client, "api/data/timeseries", $"{{\"dataSource\":{table}}}"));
        }

        [Fact]
        public async Task SynchronizedTableHasOneRowPerDistinctTimeAndIsPaged()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();
            var body = $"{{{Period},\"dataSources\":[{Legacy(F)},{Legacy(G)}]}}";

            var page = await Post(client, "datasamples/scalar/double/table?startRow=1&count=1", body);
            // totalElements counts all three distinct times, whatever the page size. startRow 1
            // with count 1 yields only the 10:05 row, and its columns follow the order of the data
            // sources.
            Assert.Equal(3, (int)page["totalElements"]);
            Assert.Equal(new[] { "Rain North", "Rain South" }, page["timeSeries"].Select(t => (string)t["name"]));
            var row = Assert.Single(page["rows"]);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 5, 0, DateTimeKind.Utc), ((DateTime)row["time"]).ToUniversalTime());
            Assert.Equal(new double?[] { 2.2, 5 }, Values(row["columns"]));

            var all = await Post(client, "datasamples/scalar/double/table?startRow=0&count=3", body);
            // The full table: 10:00 has F only, 10:05 has both series, 10:10 has G only.
            Assert.Equal(new[] { new double?[] { 1, null }, new double?[] { 2.2, 5 }, new double?[] { null, 6 } }, all["rows"].Select(r => Values(r["columns"])));

            // Without count, no rows are returned.
            Assert.Empty((await Post(client, "datasamples/scalar/double/table?startRow=0", body))["rows"]);
        }

        [Fact]
        public async Task RawReadGivesTheOriginalAcquisitionValuesOnce()
        {
            using var host = new HostFactory(Entities);
            var raw = await Post(host.CreateClient(), "datasamples/scalar/double/raw", $"{{{Period},\"dataSources\":[{Legacy(F)}]}}");

            Assert.Equal("Rain North", (string)raw[0]["timeSeriesInformation"]["name"]);
            // Raw data gives F's acquired samples 1 and 2. The user correction 2.2 at 10:05 does
            // not appear, so 10:05 shows up once.
            Assert.Equal(new double?[] { 1, 2 }, Values(raw[0]["data"]));
        }

        [Fact]
        public async Task SaveNowWritesTheValueAtTheCurrentSecond()
        {
            using var host = new HostFactory(Entities);
            var log = new ErrorLog();
            var client = log.Client(host);
            // The saved time is cut to a whole second, so it can fall before a reading taken just
            // before the call; one second of margin covers that.
            var before = DateTime.UtcNow.AddSeconds(-1);

            Assert.Null(await Post(client, "datasamples/scalar/double/save/now", $"{{\"timeSeriesId\":\"{G}\",\"value\":7.5}}"));
            var latest = (await Post(client, "datasamples/scalar/instant/double", $"{{\"dataSources\":[{Legacy(G)}],\"timeContext\":{{\"useMostRecentValues\":true}}}}"))[0]["data"][0];
            Assert.Equal(7.5, (double)latest["value"]["value"]);
            var time = ((DateTime)latest["time"]).ToUniversalTime();
            Assert.InRange(time, before, DateTime.UtcNow);
            Assert.Equal(0, time.Millisecond);

            // A timeSeriesId that is not a GUID is refused with ArgumentException.
            Assert.IsType<ArgumentException>(await log.Refused(client, "api/data/datasamples/scalar/double/save/now", "{\"timeSeriesId\":\"abc\",\"value\":1}"));
        }

        [Fact]
        public async Task ImportConvertsFromTheGivenUnitAndRefusesWhatIsNotASeries()
        {
            using var host = new HostFactory(Entities);
            var log = new ErrorLog();
            var client = log.Client(host);
            string Import(string id, string unit, string time, double value) =>
                $"{{\"timeseriesId\":\"{id}\",\"isComputationToBeDone\":true,\"unitId\":{unit},\"datasamples\":[{{\"time\":\"{time}\",\"value\":{value}}}]}}";

            // 1.5 cm is converted into the series unit, mm: 1.5 × 0.01 / 0.001 = 15.
            var done = await Post(client, "datasamples-import", Import(G, $"\"{Cm}\"", "2024-05-01T11:00:00Z", 1.5));
            Assert.Equal("Importation réussie", (string)done["importResultMessage"]);
            await Post(client, "datasamples-import", Import(G, "\"20000000-0000-0000-0000-000000000001\"", "2024-05-01T11:05:00Z", 3));
            // With a null unitId the value is stored as given.
            await Post(client, "datasamples-import", Import(G, "null", "2024-05-01T11:10:00Z", 4));

            var raw = await Post(client, "datasamples/scalar/double/raw", $"{{\"startTime\":\"2024-05-01T10:30:00Z\",\"endTime\":\"2024-05-01T12:00:00Z\",\"dataSources\":[{Legacy(G)}]}}");
            // The window starts at 10:30, so G's seeded samples are left out and only the three
            // imported values remain: 15, 3 (already in mm) and 4.
            Assert.Equal(new double?[] { 15, 3, 4 }, Values(raw[0]["data"]));

            // An empty GUID is refused before any lookup. An id that belongs to the rain area
            // instead of a series is refused with its own message.
            var empty = await log.Refused(client, "api/data/datasamples-import", Import(Guid.Empty.ToString(), "null", "2024-05-01T11:00:00Z", 1));
            Assert.Equal("The series must be defined", empty.Message);
            var notSeries = await log.Refused(client, "api/data/datasamples-import", Import(North, "null", "2024-05-01T11:00:00Z", 1));
            Assert.Equal("TimeSeriesId must be the id of a ScalarTimeSeries", notSeries.Message);
        }
    }
}
