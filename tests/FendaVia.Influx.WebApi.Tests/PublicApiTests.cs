/*
 * Calls the public API v1.0 routes through the in-process host and checks what they return: the
 * markdown readme, a tagged series' samples per reading type, an entity's series and indicators
 * over a period, and events with their occurrences. Failures thrown while a request is served
 * reach the test as exceptions from host.Get and host.Post, so the tests assert on exception types
 * and messages.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static FendaVia.Influx.WebApi.Tests.EvData;

namespace FendaVia.Influx.WebApi.Tests
{
    // Public API v1.0 on the data of EvData (key "demo-key", gauge R1 with series R1-RAIN, events 1 to 3).
    public class PublicApiTests
    {
        /// <summary>
        /// One full UTC day, used as the period of the entity and event queries.
        /// </summary>
        private const string Day = "start=2024-05-01T00:00:00Z&end=2024-05-02T00:00:00Z";

        [Fact]
        public async Task DocIsTheMarkdownReadme()
        {
            using var host = Host();
            var response = await host.Client.GetAsync("api/public/v1.0/doc");

            Assert.Equal("text/markdown", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("readme.md", response.Content.Headers.ContentDisposition.FileName);
            Assert.StartsWith("# Public API v1.0", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ScalarDataGivesObservedOrBestSamplesOfTheTaggedSeries()
        {
            using var host = Host();
            const string Url = "api/public/v1.0/demo-key/scalardata/R1-RAIN?start=2024-05-01T01:00:00Z&end=2024-05-01T04:00:00Z";

            // Without a type, the observed samples come back. Both 'observed' and 'Best' are
            // accepted as type values, and Best adds a fourth sample, 6.0, after the three
            // observed ones.
            Assert.Equal(new[] { 4.0, 2.5, 0.5 }, (await host.Get(Url)).Select(s => (double)s["value"]));
            Assert.Equal(new[] { 4.0, 2.5, 0.5 }, (await host.Get(Url + "&type=observed")).Select(s => (double)s["value"]));
            Assert.Equal(new[] { 4.0, 2.5, 0.5, 6.0 }, (await host.Get(Url + "&type=Best")).Select(s => (double)s["value"]));
        }

        [Fact]
        public async Task ScalarDataRefusesUnknownKeyTagAndType()
        {
            // Two series share the mnemonic T, which makes that tag ambiguous. U names only one
            // series and serves the type and date checks.
            const string Doubled = """[{"$type":"PublicApiKey","Name":"k","ApiKey":"demo-key"},{"$type":"ScalarTimeSeries","Name":"a","Mnemonic":"T"},{"$type":"ScalarTimeSeries","Name":"b","Mnemonic":"T"},{"$type":"ScalarTimeSeries","Name":"c","Mnemonic":"U"}]""";
            using var host = Host(entities: Doubled);
            const string Period = "?start=2024-05-01T00:00:00Z&end=2024-05-02T00:00:00Z";

            // The key match is case-sensitive: Demo-Key is refused although demo-key exists.
            var key = await Assert.ThrowsAsync<ArgumentException>(() => host.Get("api/public/v1.0/Demo-Key/scalardata/T" + Period));
            Assert.StartsWith("Invalid API Key", key.Message);
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get("api/public/v1.0/demo-key/scalardata/NOPE" + Period));
            Assert.Equal("Entity 'NOPE' not found.", missing.Message);
            var doubled = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get("api/public/v1.0/demo-key/scalardata/T" + Period));
            Assert.Equal("Multiple entities found with the tag 'T'.", doubled.Message);

            var type = await Assert.ThrowsAsync<NotSupportedException>(() => host.Get("api/public/v1.0/demo-key/scalardata/U" + Period + "&type=Foo"));
            Assert.Contains("'Foo'", type.Message);
            // LastForecast is parsed but has no reading.
            await Assert.ThrowsAsync<NotSupportedException>(() => host.Get("api/public/v1.0/demo-key/scalardata/U" + Period + "&type=LastForecast"));
            // A start that does not parse is reported against the parameter name startTime.
            var start = await Assert.ThrowsAsync<ArgumentException>(() => host.Get("api/public/v1.0/demo-key/scalardata/U?start=x&end=2024-05-02T00:00:00Z"));
            Assert.Equal("startTime", start.ParamName);
        }

        [Fact]
        public async Task EntitiesGiveEachSeriesAggregatedOverThePeriodAndTheIndicators()
        {
            using var host = Host();
            // Five requests of the same series, one per aggregation, the last with an empty
            // aggregation.
            var series = string.Join(",", new[] { "Max", "Sum", "Min", "Avg", "" }.Select(a => $$"""{"TimeSeriesName":"RawRainTimeSeries","Aggregation":"{{a}}"}"""));
            var entities = await host.Post("api/public/v1.0/demo-key/entities?" + Day,
                $$"""[{"EntityTagName":"R1","TimeSeries":[{{series}}],"Indicators":["TotalRain","RainPer2h"]}]""");

            var entity = entities.Single();
            Assert.Equal("Gauge R1", (string)entity["name"]);
            var values = entity["timeSeries"].Select(t => t["data"].Select(d => (double)d["value"]).ToArray()).ToArray();
            // Worked: Avg 2.125 is Sum 8.5 divided by 4, so four samples fall in the day, with Max
            // 4.0 and Min 0.5. The empty aggregation yields 0.5.
            Assert.Equal(new[] { 4.0, 8.5, 0.5, 2.125, 0.5 }, values.Take(5).Select(v => v.Single()));
            // The response holds a sixth series beyond the five requested, with the values 4.0 and
            // 2.5. Of the two indicators asked for, exactly one value comes back, and it equals
            // the day's sum.
            Assert.Equal(new[] { 4.0, 2.5 }, values[5]);
            Assert.Equal(8.5, (double)entity["indicators"].Single()["value"]);

            var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Post("api/public/v1.0/demo-key/entities?" + Day,
                """[{"EntityTagName":"R1","TimeSeries":[{"TimeSeriesName":"Nope"}]}]"""));
            // An unknown series name is reported with the entity's name, Gauge R1, not with its
            // tag.
            Assert.Equal("Invalid timeseries Nope for entity Gauge R1", bad.Message);
            await Assert.ThrowsAsync<NotSupportedException>(() => host.Post("api/public/v1.0/demo-key/entities?" + Day,
                """[{"EntityTagName":"R1","TimeSeries":[{"TimeSeriesName":"RawRainTimeSeries","Aggregation":"Median"}]}]"""));
        }

        [Fact]
        public async Task EventsOfThePeriodWithEntityStatusAndOccurrences()
        {
            using var host = Host();
            var events = await host.Get("api/public/v1.0/demo-key/events?" + Day);

            // Events 1 and 2 fall in the day, and a query over 29 April yields exactly one event.
            Assert.Equal(new long[] { 1, 2 }, Ids(events));
            var over = events.Single(e => (long)e["id"] == 2);
            Assert.Equal(new[] { "Overflow", "Overflow detected", "Hydraulic", "Warning", "Over", "R1" },
                new[] { over["type"], over["name"], over["category"], over["severity"], over["status"], over["entity"]["tagName"] }.Select(t => (string)t));
            Assert.Equal(2, over["occurrences"].Count());
            Assert.Single(await host.Get("api/public/v1.0/demo-key/events?start=2024-04-29T00:00:00Z&end=2024-04-30T00:00:00Z"));
        }
    }
}
