/*
 * Drives the spatial data and cart endpoints over HTTP against a HostFactory host. The first two
 * tests seed it with Entities, which holds a rain radar series of two 3x2 grids and a WMS layer
 * pointing at that series. Request bodies are JSON strings, and answers are walked as Json.NET
 * tokens. The tests check which grid a time window or a current time selects, how a missing cell
 * comes back, and which sources the cart fills.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // api/spatialdata (raster values through data sources, cached WMS raster layer) and api/cart (chart entity fill).
    public class SpatialCartTests
    {
        /// <summary>
        /// Layer's SpatialTimeSeries field points at Radar, so a lookup by layer reaches the
        /// radar's grids.
        /// </summary>
        private const string Radar = "20000000-0000-0000-0000-000000000301", Layer = "20000000-0000-0000-0000-000000000302";
        private const string Chart = "20000000-0000-0000-0000-000000000201", Series = "20000000-0000-0000-0000-000000000101";

        // Two 3x2 grids, at 10:00 and 10:05 (the last value of the second one is missing).
        private const string Entities = """
            [{"$type":"SpatialTimeSeries","Id":"20000000-0000-0000-0000-000000000301","Name":"Rain radar","Columns":3,"Rows":2,
              "Extent":{"North":45.1,"South":45.0,"East":5.1,"West":5.0},
              "Rasters":[{"Time":"2024-05-01T10:00:00Z","IsValid":true,"Value":[0.1,0.2,0.3,0.4,0.5,0.6]},
                         {"Time":"2024-05-01T10:05:00Z","IsValid":true,"Value":[1,2,3,4,5,"NaN"]}]},
             {"$type":"SpatialWmsRasterLayer","Id":"20000000-0000-0000-0000-000000000302","Name":"Radar layer","SpatialTimeSeries":"20000000-0000-0000-0000-000000000301"}]
            """;

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        private static async Task<JToken> Post(HttpClient client, string url, string json)
        {
            var response = await client.PostAsync(url, Json(json));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SpatialDataSourcesGiveTheirSeriesGridAndANullSourceIsRefused()
        {
            using var host = new HostFactory(Entities);
            var log = new ErrorLog();
            var client = log.Client(host);
            // The window holds both grids, and the asserts below expect the later grid, the one at
            // 10:05.
            const string Query = "\"query\":{\"startTime\":\"2024-05-01T09:00:00Z\",\"endTime\":\"2024-05-01T10:07:00Z\"}";

            var result = Assert.Single(await Post(client, "api/spatialdata/datasamples",
                $"{{\"dataSources\":[{{\"dataSourceTypeName\":\"SpatialTimeSeriesDataSource\",\"timeSeriesId\":\"{Radar}\"}}],{Query}}}"));
            Assert.Equal("Rain radar", (string)result["timeSeriesInformation"]["name"]);
            // The "NaN" cell comes back as JSON null.
            Assert.Equal(new double?[] { 1, 2, 3, 4, 5, null }, result["rasterData"]["values"].Select(v => (double?)v));
            // 5 is the largest present value, so the missing cell is left out of the maximum.
            Assert.Equal(5d, (double)result["rasterData"]["maximum"]);

            // A null data source is refused with an InvalidOperationException that carries this
            // exact message.
            var refused = await log.Refused(client, "api/spatialdata/datasamples", $"{{\"dataSources\":[null],{Query}}}");
            Assert.Equal("Invalid data source.", Assert.IsType<InvalidOperationException>(refused).Message);
        }

        [Fact]
        public async Task CachedLayerGivesTheGridAtTheTimeAndItsRenderedImage()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();

            // 10:02 lies between the grids, and the 10:00 grid is returned: value [5] is 0.6, a
            // value the 10:05 grid lacks.
            var cached = JObject.Parse(await client.GetStringAsync($"api/spatialdata/cachedata/samples?id={Layer}&currentTime=2024-05-01T10:02:00Z"));
            Assert.Equal("Rain radar", (string)cached["timeSeriesInformation"]["name"]);
            // The time is normalized to UTC, so the check does not depend on the DateTimeKind
            // Json.NET gives the parsed value.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), ((DateTime)cached["rasterData"]["time"]).ToUniversalTime());
            Assert.Equal(0.6, (double)cached["rasterData"]["values"][5]);

            // The image endpoint, named by imageName, answers with a JSON string that holds the
            // image bytes in base64.
            var image = Convert.FromBase64String(JToken.Parse(await client.GetStringAsync("api/spatialdata/cachedata/images/" + (string)cached["rasterData"]["imageName"])).Value<string>());
            // Only the first four bytes are checked, against a fixed image header.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, image.Take(4));
        }

        [Fact]
        public async Task CartFillsTheChartEntityOnlyIntoSourcesWithNeitherEntityNorSeries()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();
            string Source(string type, string fields) => $"{{\"dataSourceTypeName\":\"{type}\"{fields}}}";
            var other = Guid.NewGuid().ToString();

            // The sources, in order, are: a null entity, series only, another entity, a Guid.Empty
            // entity, an indicator with a series, a bare indicator, and a table with series ids.
            var sources = (JArray)await Post(client, "api/cart/datasources", $"{{\"entityId\":\"{Chart}\",\"dataSources\":["
                + Source("UDScalarTimeSeriesDataSource", ",\"entityId\":null") + ","
                + Source("UDScalarTimeSeriesDataSource", $",\"timeSeriesId\":\"{Series}\"") + ","
                + Source("UDScalarTimeSeriesDataSource", $",\"entityId\":\"{other}\"") + ","
                + Source("ScalarTimeSeriesIntervalDataSource", ",\"entityId\":\"00000000-0000-0000-0000-000000000000\"") + ","
                + Source("ScalarIndicatorDataSource", $",\"timeSeriesId\":\"{Series}\"") + ","
                + Source("ScalarIndicatorDataSource", "") + ","
                + Source("TableDataSource", $",\"timeSeriesIds\":[\"{Series}\"]") + "]}");

            // Chart fills sources 1, 4 and 6, which have a null, Guid.Empty or absent entity and
            // no series. Source 3 keeps its own entity, and the sources bound to a series stay
            // null.
            Assert.Equal(new[] { Chart, null, other, Chart, null, Chart, null },
                sources.Select(s => (string)(s["entityId"] ?? s["indicatorEntityId"])));
            Assert.Equal(Series, (string)sources[6]["timeSeriesIds"][0]);
            Assert.Equal("TableDataSource", (string)sources[6]["dataSourceTypeName"]);

            // Without a dataSources list, the request is answered with 400.
            var response = await client.PostAsync("api/cart/datasources", Json($"{{\"entityId\":\"{Chart}\"}}"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
