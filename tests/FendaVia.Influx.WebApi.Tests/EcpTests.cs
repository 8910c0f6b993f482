/*
 * Drives the ECP view and report endpoints of a hosted web API end to end. Each test builds one
 * JSON seed array with Seed, which chains Model, Series, Props, Area and Event, starts a host on
 * it with Host, then posts requests and checks the JSON view or the downloaded CSV. All ids come
 * from G, so a model built at base id 100 owns series 101 to 104, and its areas point at those
 * same formatted ids. Report tests follow a fixed order of calls: start the rendering, query its
 * status, then download the file, which the server hands out only once.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // ECP view, ECP report and background file rendering. Seed: sewage system SS with collection systems CS1 (model M1)
    // and CS2 (model M2), daily volumes on 2024-03-01..03, period [03-01, 03-04) UTC, volumes in m³, rain in mm.
    public class EcpTests
    {
        /// <summary>
        /// Request fragment without braces, spliced into view bodies after the entity id. Its
        /// three-day period matches the seeded daily samples, which is why TotalDays comes out as
        /// 3.
        /// </summary>
        const string Period = "\"startTime\":\"2024-03-01T00:00:00Z\",\"endTime\":\"2024-03-04T00:00:00Z\"";
        /// <summary>
        /// Complete report body. It uses start and end where the view fragment uses startTime and
        /// endTime; FailedOrCancelledReportGivesNoFile sends a variant whose start has no Z offset.
        /// </summary>
        const string Report = "{\"start\":\"2024-03-01T00:00:00Z\",\"end\":\"2024-03-04T00:00:00Z\"}";

        /// <summary>
        /// Pads n to four digits behind a fixed eight-character prefix so that the last group keeps
        /// twelve characters: G(11) ends in e0011 and G(901) in e0901. A value of 10000 or more
        /// would lengthen that group.
        /// </summary>
        static string G(int n) => $"00000000-0000-0000-0000-0000000e{n:0000}";

        // "d:h=v ..." gives valid samples at 2024-03-0d h:00 UTC.
        static string Series(int id, string samples) =>
            $"{{\"$type\":\"ScalarTimeSeries\",\"Id\":\"{G(id)}\",\"Samples\":[" + string.Join(",", samples.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(':', '=')).Select(p => $"{{\"Time\":\"2024-03-0{p[0]}T{p[1].PadLeft(2, '0')}:00:00Z\",\"Value\":{p[2]},\"IsValid\":true}}")) + "]}";

        /// <summary>
        /// Appends the model's four series to all with ids id+1 to id+4 and returns the model
        /// object that refers to them, so the caller must put all into the seed for the references
        /// to resolve. Leaving out over gives an over-volume series with no samples, because Series
        /// drops empty entries; M2 and M3 get such a series.
        /// </summary>
        static string Model(List<string> all, string name, int id, string steady, string rain, string waste, string over = "")
        {
            all.AddRange(new[] { Series(id + 1, steady), Series(id + 2, rain), Series(id + 3, waste), Series(id + 4, over) });
            return $"{{\"Name\":\"{name}\",\"SteadyVolumeTimeSeries\":\"{G(id + 1)}\",\"RainVolumeTimeSeries\":\"{G(id + 2)}\","
                + $"\"WasteWaterVolumeTimeSeries\":\"{G(id + 3)}\",\"HourlyRainOverVolumeTimeSeries\":\"{G(id + 4)}\"}}";
        }

        /// <summary>
        /// The add and sub lists are pasted raw into JSON arrays, so several models must already be
        /// joined by commas, as Seed does with M1 and M2. An empty sub gives an empty array, and
        /// impervious must be the text of a JSON number.
        /// </summary>
        static string Props(bool enable, string impervious, string add, string sub = "") =>
            $"\"SteadyFlowAreaProperties\":{{\"Enable\":{(enable ? "true" : "false")},\"ImperviousSurface\":{impervious},\"SteadyFlowDiagModelAdd\":[{add}],\"SteadyFlowDiagModelSub\":[{sub}]}}";

        /// <summary>
        /// Every area gets the same rejection per capita, 0.15, and 500 equivalent inhabitants,
        /// which the report rows echo (500, and 900/3/0.15 = 2000). rest is added after a comma
        /// only when it is not empty, so an empty string leaves the area without steady-flow
        /// properties.
        /// </summary>
        static string Area(string type, int id, string name, int? parent, int surface, int length, string rest) =>
            $"{{\"$type\":\"{type}\",\"Id\":\"{G(id)}\",\"Name\":\"{name}\"" + (parent.HasValue ? $",\"Parent\":\"{G(parent.Value)}\"" : "")
            + $",\"Surface\":{surface},\"NetworkLength\":{length},\"TheoreticalRejectionPerCapita\":0.15,\"EquivalentInhabitants\":500" + (rest == "" ? "" : "," + rest) + "}";

        /// <summary>
        /// Rain events always belong to CS1, G(11). start and end read as a day digit, T and an
        /// hour, so "3T06" becomes hour 6 of day 3. A null end writes JSON null, which is an event
        /// that has not ended.
        /// </summary>
        static string Event(string start, string end) =>
            $"{{\"$type\":\"RainEvent\",\"Entity\":\"{G(11)}\",\"StartTime\":\"2024-03-0{start}:00:00Z\",\"EndTime\":" + (end == null ? "null" : $"\"2024-03-0{end}:00:00Z\"") + "}";

        // CS1 has the rain series, a 2 h settle time, and optionally a model M3 to subtract; cs2 replaces CS2's properties.
        static string Seed(string m1Over = "3:7=30 3:8=20", string cs1Rain = "3:6=2 3:7=3", string[] events = null,
            string[] m3 = null, string cs2 = null, params string[] extra)
        {
            // The volume and precipitation quantities supply the display units seen in the views,
            // such as "110 m³". Series 105 is CS1's raw rain; by default it holds 2 mm and 3 mm at
            // hours 6 and 7 of day 3.
            var all = new List<string>
            {
                $"{{\"$type\":\"Unit\",\"Id\":\"{G(901)}\",\"Symbol\":\"m³\"}}", $"{{\"$type\":\"Unit\",\"Id\":\"{G(902)}\",\"Symbol\":\"mm\"}}",
                $"{{\"$type\":\"Quantity\",\"Id\":\"{G(911)}\",\"Mnemonic\":\"Volume\",\"Unit\":\"{G(901)}\",\"DisplayConfiguration\":{{\"DisplayUnit\":\"{G(901)}\"}}}}",
                $"{{\"$type\":\"Quantity\",\"Id\":\"{G(912)}\",\"Mnemonic\":\"Precipitation\",\"Unit\":\"{G(902)}\",\"DisplayConfiguration\":{{\"DisplayUnit\":\"{G(902)}\"}}}}",
                Series(105, cs1Rain),
            };
            // M1's daily steady, rain and wastewater volumes total 330, 60 and 900 over the three
            // days, the totals expected for CS1. Its over-volume defaults to 30 and 20 at hours 7
            // and 8 of day 3, inside the default event.
            var m1 = Model(all, "M1", 100, "1:0=100 2:0=110 3:0=120", "1:0=20 2:0=0 3:0=40", "1:0=300 2:0=300 3:0=300", m1Over);
            // M2's steady volume totals 150, which over CS2's network length of 5 gives the linear
            // production 150/3/5 = 10.
            var m2 = Model(all, "M2", 200, "1:0=50 2:0=50 3:0=50", "1:0=10 2:0=10 3:0=10", "1:0=200 2:0=200 3:0=200");
            // M3 is built only when asked for, with series ids 301 to 304, and only CS1 subtracts
            // it. Its three strings are its steady, rain and wastewater samples.
            var sub = m3 == null ? "" : Model(all, "M3", 300, m3[0], m3[1], m3[2]);
            // The sewage system adds both models, so its totals cover CS1 and CS2 together.
            all.Add(Area("CollectionSewageSystem", 1, "SS", null, 60, 16, Props(true, "20.5", m1 + "," + m2)));
            // CS1 carries the rain series and a two-hour settle time, which stretches each event's
            // over-volume window past the event's end.
            all.Add(Area("CollectionSystem", 11, "CS1", 1, 40, 11,
                Props(true, "12.5", m1, sub) + $",\"RawRainTimeSeries\":\"{G(105)}\",\"RainSetting\":{{\"SettleTime\":\"02:00:00\"}}"));
            // cs2 replaces everything after CS2's fixed fields, so an empty string removes its
            // steady-flow properties.
            all.Add(Area("CollectionSystem", 12, "CS2", 1, 20, 5, cs2 ?? Props(true, "8", m2)));
            // Without events, the only rain event covers hours 6 to 8 of day 3, where CS1's
            // default rain and over-volume samples fall.
            all.AddRange(events ?? new[] { Event("3T06", "3T08") });
            // extra entries, such as further areas, are appended after everything else.
            all.AddRange(extra);
            return "[" + string.Join(",", all) + "]";
        }

        /// <summary>
        /// Each host gets an Operator profile whose only permission is ViewData.
        /// </summary>
        static HostFactory Host(string seed) =>
            new HostFactory(seed, "{\"name\":\"alice\",\"roles\":[\"Operator\"],\"permissions\":[\"ViewData\"]}");

        /// <summary>
        /// Returns the raw response so that callers can also check the NoContent answers given for
        /// areas without an enabled steady-flow setup.
        /// </summary>
        static Task<HttpResponseMessage> PostView(HttpClient client, int entity) =>
            client.PostAsync("api/ECP/configuration", Json($"{{\"entityId\":\"{G(entity)}\",{Period}}}"));

        static async Task<JObject> View(HttpClient client, int entity)
        {
            var response = await PostView(client, entity);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        static double[] Values(JToken result) => result["samples"].Select(s => (double)s["value"]).ToArray();

        /// <summary>
        /// Posts the report request and returns the task id used by the fileAsyncRendering status,
        /// file and cancel routes.
        /// </summary>
        static async Task<string> StartReport(HttpClient client, string body = Report)
        {
            var response = await client.PostAsync("api/ECP/report", Json(body));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["id"];
        }

        [Fact]
        public async Task ViewSumsTheAreaOverItsValidDaysAndComparesItsSiblings()
        {
            using var host = Host(Seed());
            var view = await View(host.CreateClient(), 11);
            var entity = view["entity"];

            // With the default seed every day is valid, so both counts equal the three days of the
            // period.
            Assert.Equal(3, (double)view["TotalDays"]);
            Assert.Equal(3, (double)view["ValidDays"]);
            // Instant values are period totals for CS1: ECPp is 100+110+120 = 330, ECPm is 20+0+40
            // = 60, and wastewater is 3×300 = 900.
            Assert.Equal(new[] { 330d, 60d, 900d }, new[] { "instantEcppSample", "instantEcpmSample", "instantEcpWasteSample" }.Select(k => Values(entity[k])[0]));
            // Per-day ECPp follows M1's steady volume day by day.
            Assert.Equal(new[] { 100d, 110d, 120d }, Values(entity["ecppSamples"]));
            // Daily rainfall comes from CS1's raw rain series: 2+3 mm, all on day 3.
            Assert.Equal(new[] { 0d, 0d, 5d }, Values(entity["rainfall"]));
            // One rain event: 2+3 mm of rain, 30+20 m³ of over-volume.
            var point = entity["rainfallPerOverVolumeSamples"]["samples"].Single()["value"];
            Assert.Equal((5d, 50d), ((double)point["x"]["value"], (double)point["y"]["value"]));
            // The daily means are shown in the volume's display unit like every other volume.
            Assert.Equal("110 m³", (string)entity["ecppDailyVolume"]["fullValue"]);
            // The areas list holds the siblings under the same parent, in seed order, each shown
            // with unit-bearing surfaces and lengths.
            Assert.Equal(new[] { "CS1", "CS2" }, view["areas"].Select(a => (string)a["entity"]["name"]));
            // 12.5 is CS1's impervious surface, displayed in ha.
            Assert.Equal("12.5 ha", (string)view["areas"][0]["imperviousSurface"]["fullValue"]);
            Assert.Equal("5 km", (string)view["areas"][1]["networkLength"]["fullValue"]);
            // Linear production = ECPp / days / network length: 330/3/11 and 150/3/5.
            Assert.Equal(new[] { 10d, 10d }, view["linkedEntities"].Select(l => Values(l["linearProduction"])[0]));
            // The first ECPp value of each linked entity is its daily mean: 330/3 = 110 for CS1
            // and 150/3 = 50 for CS2.
            Assert.Equal(new[] { 110d, 50d }, view["linkedEntities"].Select(l => Values(l["ecppSamples"])[0]));
        }

        [Fact]
        public async Task ViewIsOnlyGivenForAnEnabledAreaAndLeavesOtherSiblingsOut()
        {
            // CS2 has no steady-flow setup, CS3 has it disabled.
            using var host = Host(Seed(cs2: "", extra: Area("CollectionSystem", 13, "CS3", 1, 10, 2, Props(false, "1", ""))));
            var client = host.CreateClient();

            // Both refused areas answer NoContent instead of a view.
            Assert.Equal(HttpStatusCode.NoContent, (await PostView(client, 12)).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await PostView(client, 13)).StatusCode);
            // The CS1 view still works but leaves CS2 and CS3 out of both sibling lists.
            var view = await View(client, 11);
            Assert.Equal(new[] { "CS1" }, view["areas"].Select(a => (string)a["entity"]["name"]));
            Assert.Equal(new[] { G(11) }, view["linkedEntities"].Select(l => (string)l["entityId"]));

            // No entity, or an end before the start, is refused.
            var noEntity = await client.PostAsync("api/ECP/configuration", Json($"{{{Period}}}"));
            // A missing entity id ends in a server error, not in a validation answer.
            Assert.Equal(HttpStatusCode.InternalServerError, noEntity.StatusCode);
            var reversed = await client.PostAsync("api/ECP/configuration",
                Json($"{{\"entityId\":\"{G(11)}\",\"startTime\":\"2024-03-04T00:00:00Z\",\"endTime\":\"2024-03-01T00:00:00Z\"}}"));
            Assert.Equal(HttpStatusCode.InternalServerError, reversed.StatusCode);
        }

        [Fact]
        public async Task DaysWithoutALeadingSampleOrWithANegativeVolumeAreNotValid()
        {
            // M3 is subtracted: its steady series starts on day 2 (day 1 has no sample nor one before), its rain 50 on
            // day 3 exceeds M1's 40 (negative ECPm). Day 2 lacks M3 rain and waste samples but has day 1's before it.
            using var host = Host(Seed(m3: new[] { "2:0=0", "1:0=0 3:0=50", "1:0=0" }));
            var client = host.CreateClient();
            var view = await View(client, 11);
            var entity = view["entity"];

            // Only day 2 survives. Day 1 has no M3 steady sample at or before it, and on day 3 M1
            // rain 40 minus M3 rain 50 gives -10.
            Assert.Equal((1d, 3d), ((double)view["ValidDays"], (double)view["TotalDays"]));
            // The expected ratio is 1/3, checked to six decimals.
            Assert.Equal(1 / 3d, (double)view["ValidTotalVolumeRatio"]["value"], 6);
            Assert.Equal(new DateTime(2024, 3, 2), (DateTime)entity["ecppSamples"]["samples"].Single()["time"]);
            // Day 2 values: ECPp is 110 - 0 = 110; ECPm is 0 - 0, using M3's rain sample from day
            // 1; wastewater is 300 - 0, using M3's waste sample from day 1.
            Assert.Equal((110d, 0d, 300d), (Values(entity["ecppSamples"])[0], Values(entity["ecpmSamples"])[0], Values(entity["instantEcpWasteSample"])[0]));
            // The rain event of day 3 lies outside the valid days.
            Assert.Empty(entity["rainfallPerOverVolumeSamples"]["samples"]);

            // The report's inhabitants are the mean daily wastewater of the valid days: 300/1/0.15.
            var id = await StartReport(client);
            // As in ReportIsRenderedInTheBackgroundAndDownloadedOnce, the status is "2" right
            // after the start, and the file is read straight away.
            Assert.Equal("2", await client.GetStringAsync($"api/fileAsyncRendering/getStatus?id={id}"));
            // The text is split on CRLF and the CS1 row is found by its first two fields, so the
            // byte-order mark at the start of the first line does not get in the way.
            var cs1 = (await client.GetStringAsync($"api/fileAsyncRendering/getFile?task={id}")).Split("\r\n").Single(l => l.StartsWith("SS;CS1;"));
            // Field 11 holds the wastewater of the single valid day, 300, against 900 when all
            // three days are valid.
            Assert.Equal(("2000", "300"), (cs1.Split(';')[10], cs1.Split(';')[11]));
        }

        [Fact]
        public async Task RainEventsArePairedWithTheirOverVolumeUpToTheSettleTime()
        {
            // Event 1 (day 1, 6h-8h): 5 mm, over-volume in [6h, 10h) = 30+20 (the 100 at 10h is past the settle time).
            // Event 2 (day 2, 10h-11h) has no rain sample; event 3 crosses midnight into day 3 (10 mm, 120 m³); event 4
            // has not ended.
            using var host = Host(Seed(m1Over: "1:7=30 1:9=20 1:10=100 3:0=120", cs1Rain: "1:6=2 1:7=3 2:23=10",
                events: new[] { Event("1T06", "1T08"), Event("2T10", "2T11"), Event("2T23", "3T01"), Event("3T05", null) }));
            var entity = (await View(host.CreateClient(), 11))["entity"];

            // Each point pairs an event's rain, as x, with its over-volume, as y. Event 2 (no rain
            // sample) and event 4 (no end) add no point.
            var points = entity["rainfallPerOverVolumeSamples"]["samples"].Select(s => ((double)s["value"]["x"]["value"], (double)s["value"]["y"]["value"]));
            // Event 3 ends at hour 1 of day 3, so its settle window runs to hour 3. The 120 at
            // hour 0 is therefore paired with the 10 mm at hour 23 of day 2.
            Assert.Equal(new[] { (5d, 50d), (10d, 120d) }, points);
            // Active surface (5*50+10*120)/(5²+10²) = 11.6 over the 12.5 ha impervious surface; regression x = rain.
            Assert.Equal(11.6, (double)entity["activeSurface"], 6);
            // 0.928 = 11.6 / 12.5.
            Assert.Equal(0.928, (double)entity["waterproofingCoefficient"]["value"], 3);
            // With two points the fitted slope is (120 - 50) / (10 - 5) = 14.
            Assert.Equal(14, (double)entity["linearRegression"]["slope"], 6);
        }

        [Fact]
        public async Task ReportIsRenderedInTheBackgroundAndDownloadedOnce()
        {
            using var host = Host(Seed());
            var client = host.CreateClient();
            var id = await StartReport(client);

            Assert.Equal("2", await client.GetStringAsync($"api/fileAsyncRendering/getStatus?id={id}"));
            var file = await client.GetAsync($"api/fileAsyncRendering/getFile?task={id}");
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Equal("text/csv", file.Content.Headers.ContentType.MediaType);
            Assert.StartsWith("Ecp_", file.Content.Headers.ContentDisposition.FileName.Trim('"'));
            var bytes = await file.Content.ReadAsByteArrayAsync();
            // The body starts with the UTF-8 byte-order mark, which is skipped before the text is
            // decoded.
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
            var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Début calcul;Fin calcul", lines[0]);
            // The rows start at index 3; field 1 names each area in seed order.
            Assert.Equal(new[] { "SS", "CS1", "CS2" }, lines.Skip(3).Select(l => l.Split(';')[1]));
            // CS1: total 900+330+60, inhabitants 900/3/0.15, linear factor 10, active surface 50/5.
            Assert.Equal("SS;CS1;SS;;M1;40;11;1;1290;500;2000;900;0.7;330;0.26;10;5;60;0.05;0.8;10;12.5;0", lines[4]);

            // The download removes the task.
            var again = await client.GetAsync($"api/fileAsyncRendering/getFile?task={id}");
            Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
        }

        [Fact]
        public async Task FailedOrCancelledReportGivesNoFile()
        {
            using var host = Host(Seed());
            var client = host.CreateClient();

            // A start that is not UTC is accepted, and the rendering then fails.
            var failed = await StartReport(client, "{\"start\":\"2024-03-01T00:00:00\",\"end\":\"2024-03-04T00:00:00Z\"}");
            // The failed rendering reports "3" rather than the "2" seen for a finished report, and
            // it leaves no file to download.
            Assert.Equal("3", await client.GetStringAsync($"api/fileAsyncRendering/getStatus?id={failed}"));
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"api/fileAsyncRendering/getFile?task={failed}")).StatusCode);

            var cancelled = await StartReport(client);
            // Cancelling right after the start answers OK, and no file can be fetched afterwards.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"api/fileAsyncRendering/cancel?id={cancelled}")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"api/fileAsyncRendering/getFile?task={cancelled}")).StatusCode);

            // A non-numeric task id and a null report body both end in server errors.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/fileAsyncRendering/getStatus?id=abc")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("api/ECP/report", Json("null"))).StatusCode);
        }
    }
}
