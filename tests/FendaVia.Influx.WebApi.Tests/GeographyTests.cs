/*
 * Checks the geography routes against one seed of areas, gauges, series, WMS layers and events.
 * The routes covered are areas as GeoJSON, map pushpins with event status and tags, pushpins
 * colored by an aggregated series value, pushpins colored by thresholds, and WMS layer lookup. Ids
 * expands the short @ and ~ tokens in both the seed and the request bodies, so requests use the
 * same ids and times as the seeded data. Post sends each body to a geography route and returns
 * either the parsed JSON or, for expected server errors, the error text.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class GeographyTests
    {
        // Collection C holds area A1 and gauges G1 (with index, critical event, tag), G2 (without index, warning event)
        // and G3 (plain, no series); station S holds area A2. G1 is green up to 1 and red above.
        // "@10" stands for an id of the entities below and "~11:30" for a time of 2025-01-15 (UTC).
        private static string Ids(string json) => Regex.Replace(Regex.Replace(json, "@(..)", "60000000-0000-0000-0000-0000000000$1"), "~(..:..)", "2025-01-15T$1:00Z");

        private static readonly string Entities = Ids("""
        [{"$type":"ModellingCatchmentCollection","Id":"@01","Name":"C"},
         {"$type":"Station","Id":"@04","Name":"S"},
         {"$type":"RainArea","Id":"@02","Name":"A1","Parent":"@01",
          "Polygon":{"ExteriorRing":[{"Latitude":48.9,"Longitude":2.3},{"Latitude":48.9,"Longitude":2.4},{"Latitude":48.9,"Longitude":2.3}]}},
         {"$type":"RainArea","Id":"@03","Name":"A2","Parent":"@04"},
         {"$type":"RainGaugeWithIndex","Id":"@10","Name":"G1","Parent":"@01",
          "Location":{"Latitude":48.8,"Longitude":2.3},"RawRainTimeSeries":"@20",
          "ThresholdColorScaleDefinitions":[{"TimeSeries":"@20","ThresholdColorScale":{"ScaleValues":[
            {"Id":"@c1","Color":"#ff0000","Priority":1},{"Id":"@c2","Color":"#00ff00","Priority":2}]},
            "SensorThresholds":[{"ThresholdScaleColorId":"@c1","Conditions":[{"Operator":">","Value":1}]},
              {"ThresholdScaleColorId":"@c2","Conditions":[{"Operator":"<=","Value":1}]}]}]},
         {"$type":"RainGaugeWithoutIndex","Id":"@11","Name":"G2","Parent":"@01",
          "Location":{"Latitude":48.8,"Longitude":2.3},"RawRainTimeSeries":"@21"},
         {"$type":"RainGauge","Id":"@12","Name":"G3","Mnemonic":"G3","Parent":"@01",
          "Location":{"Latitude":48.8,"Longitude":2.3}},
         {"$type":"ScalarTimeSeries","Id":"@20","Samples":[{"Time":"~11:15","Value":1.0,"IsValid":true},
          {"Time":"~11:30","Value":2.0,"IsValid":true},{"Time":"~11:45","Value":0.5,"IsValid":true}]},
         {"$type":"ScalarTimeSeries","Id":"@21","Samples":[{"Time":"~11:30","Value":4.0,"IsValid":true}]},
         {"$type":"ExternalWmsLayer","Id":"@31","Name":"Zeta"},
         {"$type":"ExternalWmsLayer","Id":"@30","Name":"Alpha","Url":"https://wms.example.org/alpha"},
         {"$type":"FendaVia.Influx.Tags.EntityTagsValues, Platform.Stubs","Entity":"@10","Tags":["north"]},
         {"$type":"EventDefinition","Id":"@41","Name":"Heavy rain"},
         {"$type":"Event","Id":601,"Entity":"@10","Definition":"@41","Severity":"Critical",
          "Status":"New","StartTime":"~11:30"},
         {"$type":"Event","Id":602,"Entity":"@11","Definition":"@41","Severity":"Warning",
          "Status":"New","StartTime":"~11:30"}]
        """);

        /// <summary>
        /// Profile with only EventsViewer, which events need in order to count in the pushpin
        /// status.
        /// </summary>
        private const string Viewer = """{"name":"alice","roles":["Operator"],"permissions":["EventsViewer"]}""";
        /// <summary>
        /// Fragment without braces, spliced after other properties. Its query time of 12:00 follows
        /// every seeded sample and event.
        /// </summary>
        private const string Ctx = """ "timeContext":{"time":"~12:00"} """;

        /// <summary>
        /// Expands the tokens in the body before sending and asserts the expected status, using the
        /// response text as the failure message. When fails is set, the raw text is wrapped in a
        /// JValue so callers can cast it to a string and search for the server's message. A new
        /// client is created for each call.
        /// </summary>
        private static async Task<JToken> Post(HostFactory host, string route, string body, bool fails = false)
        {
            var response = await host.CreateClient().PostAsync("api/geography/" + route, new StringContent(Ids(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == (fails ? HttpStatusCode.InternalServerError : HttpStatusCode.OK), text);
            return fails ? new JValue(text) : JToken.Parse(text);
        }

        private static string[] Names(JToken pins, string field = "name") => pins.Select(p => (string)p[field]).ToArray();

        [Fact]
        public async Task GeoJsonGivesTheAreasOfACollectionOrOfAHierarchyParentOrOfTheListedEntities()
        {
            using var host = new HostFactory(Entities);

            // The single area of collection C comes back with coordinates in longitude, latitude
            // order: latitude 48.9 and longitude 2.3 become [2.3,48.9].
            var collection = await Post(host, "geoJson", """{"parentId":"@01"}""");
            Assert.Equal("""[[2.3,48.9],[2.4,48.9],[2.3,48.9]]""", collection.Single()["coordinates"].ToString(Newtonsoft.Json.Formatting.None));
            // With a parent given, the listed A1 is ignored and the parent's A2 is returned.
            Assert.Equal(new[] { "A2" }, Names(await Post(host, "geoJson", """{"parentId":"@04","entities":["@02"]}""")));
            // The parent wins over the list; unknown ids and entities that are no area are skipped.
            Assert.Equal(new[] { "A1" }, Names(await Post(host, "geoJson",
                """{"entities":["@02","@10","00000000-0000-0000-0000-000000000009"]}""")));
        }

        [Fact]
        public async Task MapPushpinsShowTheEventStatusTagsAndFilterValueOfTheRequestedTypes()
        {
            // This host gets the viewer profile; the second host below has none.
            using var host = new HostFactory(Entities, Viewer);
            // The filter names RainGauge and asks for Mnemonic G3, and G3 is the only gauge with a
            // Mnemonic.
            var query = """{"hierarchy":"","elements":["RainGauge","Station"],"entityTypesWithFilter":[{"type":"RainGauge","filter":{"propertyName":"Mnemonic","propertyValues":["G3"]}}],""" + Ctx + "}";

            var result = await Post(host, "mapPushpins", query);

            // The filter value is read on the entity whose own class the filter names.
            Assert.Equal(new (string, int, string, string, string)[] { ("G1", 2, "RainGauge", "north", null), ("G2", 1, "RainGauge", null, null), ("G3", 0, "RainGauge", null, "G3") },
                result["pushpins"].Select(p => ((string)p["name"], (int)p["mapPushpinStatus"], (string)p["entityInfo"]["type"], (string)p["tags"].SingleOrDefault(), (string)p.SelectToken("filterPropertyValue.value"))));
            // One type definition covers the filtered type and lists its class chain from
            // RainGauge up to Object.
            var type = result["typesDefinitions"].Single();
            Assert.Equal(new[] { "RainGauge", "InfluxEntity", "EntityBase", "Object" }, type["types"].Values<string>());
            Assert.Equal(("Mnemonic", "G3"), ((string)type["propertyFilter"]["propertyName"], (string)type["propertyFilter"]["propertyValues"].Single()["label"]));

            // Events count only where the user may view them and only for past times; unknown types are skipped.
            using var other = new HostFactory(Entities);
            Assert.All((await Post(other, "mapPushpins", query))["pushpins"], p => Assert.Equal(0, (int)p["mapPushpinStatus"]));
            Assert.All((await Post(host, "mapPushpins", query.Replace("~12:00", "2999-01-01T00:00:00Z")))["pushpins"], p => Assert.Equal(0, (int)p["mapPushpinStatus"]));
            Assert.Empty((await Post(host, "mapPushpins", """{"elements":["NoSuchType"],""" + Ctx + "}"))["pushpins"]);
        }

        /// <summary>
        /// Builds a colored-pushpin query over RainGauge types from the RawRainTimeSeries, with
        /// range 0 to 10 and a window from start to 12:00. dataSource is inserted into the data
        /// source object after its fixed properties, so a later dataScale there overrides the fixed
        /// 1, as the scaled case shows.
        /// </summary>
        private static string Colored(string dataSource, string filters = "[]", string start = "~11:00") =>
            """{"entitiesTypeNames":["RainGauge"],"dataSource":{"timeSeriesName":"RawRainTimeSeries","colorModelName":"Rainbow","minimum":0,"maximum":10,"dataScale":1,"""
            + dataSource + "}," + Ctx + $$""","startTime":"{{start}}","endTime":"~12:00","entityTypesWithFilter":{{filters}}}""";

        [Fact]
        public async Task ColoredPushpinsCarryTheAggregatedScaledValueOfTheirSeriesAndTheLegend()
        {
            using var host = new HostFactory(Entities);

            // A type name that names no localizable type adds no pin.
            var result = await Post(host, "mapColoredPushpins", Colored("\"aggregation\":1").Replace("\"RainGauge\"]", "\"RainGauge\",\"NoSuchType\"]"));

            // G1's 3.5 is its three window samples, 1.0 + 2.0 + 0.5. G2's single sample gives 4.0,
            // and G3, which has no series, gets no pin.
            Assert.Equal(new[] { ("G1", 3.5), ("G2", 4.0) }, result["pushpins"].Select(p => ((string)p["name"], (double)p["value"]["value"])));
            // Type definitions name the concrete types of the pinned gauges rather than the
            // requested RainGauge.
            Assert.Equal(new[] { "RainGaugeWithIndex", "RainGaugeWithoutIndex" }, Names(result["typesDefinitions"], "typeName"));
            // The legend echoes the requested range of 0 to 10, and its first colour is #0000ff.
            Assert.Equal((0d, 10d, "#0000ff"), ((double)result["colorScale"]["minimum"], (double)result["colorScale"]["maximum"], (string)result["colorScale"]["colors"][0]));

            // None takes the last sample of the window; scale and offset apply; a type filter keeps matching entities only.
            var scaled = await Post(host, "mapColoredPushpins", Colored("\"aggregation\":0,\"dataScale\":2,\"dataOffset\":1",
                """[{"type":"RainGaugeWithoutIndex","filter":{"propertyName":"Mnemonic","propertyValues":["G9"]}}]"""));
            // Only G1 remains, because the filter on G2's type wants Mnemonic G9. Its last window
            // sample gives 0.5 × 2 + 1 = 2.0, so the scale is applied before the offset.
            Assert.Equal(2.0, (double)scaled["pushpins"].Single()["value"]["value"]);

            // dataSamplesType 3 is refused with a message that lists the allowed values.
            Assert.Contains("allowed values are 0 (Observed)", (string)await Post(host, "mapColoredPushpins", Colored("\"dataSamplesType\":3"), true));
            // With the start equal to the end, aggregation 4 is refused.
            Assert.Contains("aggregation is strictly higher than 0", (string)await Post(host, "mapColoredPushpins",
                Colored("\"aggregation\":4", start: "~12:00"), true));
            // Replacing the series name with a space is refused as a missing name.
            Assert.Contains("A time series name is required", (string)await Post(host, "mapColoredPushpins",
                Colored("\"aggregation\":0").Replace("RawRainTimeSeries", " "), true));
        }

        [Fact]
        public async Task ColorScaledPushpinsTakeTheColourOfTheFirstVerifiedThresholdAtTheEndTime()
        {
            using var host = new HostFactory(Entities);
            // All three gauge types are asked for with the raw rain series; G2 has that series but
            // no threshold definition.
            var entities = string.Join(",", new[] { "RainGaugeWithIndex", "RainGaugeWithoutIndex", "RainGauge" }.Select(t => $$"""{"type":"{{t}}","timeSeries":"RawRainTimeSeries"}"""));
            string Query(string end) => $$"""{"entities":[{{entities}}],{{Ctx}},"endTime":"{{end}}"}""";

            // At 12:00, G1's latest sample is 0.5 at 11:45, which meets the <= 1 condition: green,
            // with priority 2.
            var pins = (await Post(host, "mapColorScaledPushpins", Query("~12:00")))["pushpins"];
            // At 11:35 the latest sample is 2.0 at 11:30, which is above 1, so the red entry with
            // priority 1 applies.
            var red = (await Post(host, "mapColorScaledPushpins", Query("~11:35")))["pushpins"].Single();

            // Only entities with a threshold definition for the series, and a sample at the end time, get a pin.
            Assert.Equal(("G1", 0.5, "#00ff00", 2), ((string)pins.Single()["name"], (double)pins[0]["value"]["value"], (string)pins[0]["visualState"]["color"], (int)pins[0]["visualState"]["colorPriority"]));
            Assert.Equal(("#ff0000", 1), ((string)red["visualState"]["color"], (int)red["visualState"]["colorPriority"]));
            // At 11:10 no sample lies at or before the end time, since the first one is at 11:15,
            // so there is no pin.
            Assert.Empty((await Post(host, "mapColorScaledPushpins", Query("~11:10")))["pushpins"]);
        }

        [Fact]
        public async Task WmsLayersAreListedByNameAndFoundById()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();

            // Layers come back sorted by name, although Zeta is seeded first.
            Assert.Equal(new[] { "Alpha", "Zeta" }, Names(JArray.Parse(await client.GetStringAsync("api/geography/wmslayers"))));
            // The id of the layer Alpha is written out in full because this request does not pass
            // through Ids.
            Assert.Equal("https://wms.example.org/alpha", (string)JObject.Parse(await client.GetStringAsync("api/geography/wmslayer/60000000-0000-0000-0000-000000000030"))["url"]);
            // A malformed id ends in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/geography/wmslayer/abc")).StatusCode);
        }
    }
}
