using System.Text;
using FendaVia.Em2s.Alarms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // Site A (station) holds gauge R1 (series R1-RAIN). Events: 1 New Critical on A, 2 Over Warning on R1 with two
    // occurrences, 3 Closed Information on A the 29th. Alarms: 101 ended, not acknowledged (active); 102 acknowledged.
    internal static class EvData
    {
        public const string SiteA = "11111111-1111-1111-1111-111111111111";
        public const string Gauge = "33333333-3333-3333-3333-333333333333";
        public const string AllPermissions = "\"EventsViewer\",\"EventsManagerPermission\",\"Alarms\",\"AlarmsManager\"";

        public const string Entities = """
        [{"$type":"Station","Id":"11111111-1111-1111-1111-111111111111","Name":"Site A","Mnemonic":"SITE-A"},
         {"$type":"RainGauge","Id":"33333333-3333-3333-3333-333333333333","Name":"Gauge R1","Mnemonic":"R1",
          "Parent":"11111111-1111-1111-1111-111111111111","RawRainTimeSeries":"44444444-4444-4444-4444-444444444444"},
         {"$type":"ScalarTimeSeries","Id":"44444444-4444-4444-4444-444444444444","Name":"R1 raw rain","Mnemonic":"R1-RAIN",
          "Samples":[{"Time":"2024-05-01T00:00:00Z","Value":1.5,"IsValid":true},{"Time":"2024-05-01T01:00:00Z","Value":4.0,"IsValid":true},
                     {"Time":"2024-05-01T02:00:00Z","Value":2.5,"IsValid":true},{"Time":"2024-05-01T03:00:00Z","Value":0.5,"IsValid":true}],
          "Forecasts":[{"Forecast":{"Time":"2024-05-01T03:00:00Z"},"DataSamples":[{"Time":"2024-05-01T04:00:00Z","Value":6.0,"IsValid":true}]}]},
         {"$type":"PublicApiKey","Id":"55555555-5555-5555-5555-555555555555","Name":"Demo key","ApiKey":"demo-key"},
         {"$type":"EventType","Id":"22222222-2222-2222-2222-222222222222","Name":"Overflow"},
         {"$type":"EventDefinition","Id":"66666666-6666-6666-6666-666666666666","Name":"Overflow detected",
          "EventType":"22222222-2222-2222-2222-222222222222","Category":"Hydraulic","StandardEventType":"Overflow","QuantificationUnit":"Volume"},
         {"$type":"Event","Id":1,"Entity":"11111111-1111-1111-1111-111111111111","Definition":"66666666-6666-6666-6666-666666666666",
          "Severity":"Critical","Status":"New","DetectedTime":"2024-05-01T08:00:00Z","StartTime":"2024-05-01T08:00:00Z","Quantification":12.5},
         {"$type":"Event","Id":2,"Entity":"33333333-3333-3333-3333-333333333333","Definition":"66666666-6666-6666-6666-666666666666",
          "Severity":"Warning","Status":"Over","DetectedTime":"2024-05-01T10:00:00Z","StartTime":"2024-05-01T10:00:00Z","EndTime":"2024-05-01T11:00:00Z",
          "Quantification":30,"Occurrences":[{"StartTime":"2024-05-01T10:00:00Z","EndTime":"2024-05-01T10:30:00Z","Quantification":20},
                                             {"StartTime":"2024-05-01T10:45:00Z","EndTime":"2024-05-01T11:00:00Z","Quantification":10}]},
         {"$type":"Event","Id":3,"Entity":"11111111-1111-1111-1111-111111111111","Definition":"66666666-6666-6666-6666-666666666666",
          "Severity":"Information","Status":"Closed","DetectedTime":"2024-04-29T09:00:00Z","StartTime":"2024-04-29T09:00:00Z","EndTime":"2024-04-29T10:00:00Z","Quantification":3},
         {"$type":"AlarmLog","Id":"77777777-7777-7777-7777-777777777777","Name":"Alarms","Alarms":[
          {"Id":101,"Message":"R1 gauge offline","Time":"2024-05-01T06:00:00Z","EndTime":"2024-05-01T07:00:00Z"},
          {"Id":102,"Message":"Pump fault","Time":"2024-04-30T12:00:00Z","EndTime":"2024-04-30T13:00:00Z","AcknowledgedBy":"bob","AcknowledgedTime":"2024-04-30T12:30:00Z"}]},
         {"$type":"InstantIndicator","Name":"TotalRain","EntityType":"RainGauge","TimeSeries":"RawRainTimeSeries","Aggregation":"Sum","LocalizableTitle":"Total rain"},
         {"$type":"ScalarIndicator","Name":"RainPer2h","EntityType":"RainGauge","TimeSeries":"RawRainTimeSeries","Aggregation":"Max","Step":"02:00:00"}]
        """;

        public static string User(string permissions = AllPermissions, string role = "Operator", string name = "alice") =>
            $"{{\"name\":\"{name}\",\"roles\":[\"{role}\"],\"permissions\":[{permissions}]}}";

        public static HostFactory Host(string permissions = AllPermissions, string role = "Operator", string entities = Entities) =>
            new HostFactory(entities, User(permissions, role));

        public static async Task<JToken> Get(this HttpClient client, string url) => JToken.Parse(await client.GetStringAsync(url));

        public static async Task<JToken> Post(this HttpClient client, string url, string json)
        {
            var response = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        public static string Context(string entity, bool mostRecent, string day = "2024-05-01") =>
            $"{{{(entity == null ? "" : $"\"EntityId\":\"{entity}\",")}\"TimeContext\":{{\"UseMostRecentValues\":{(mostRecent ? "true" : "false")},\"QueryTime\":\"{day}T12:00:00Z\"}}}}";

        public static long[] Ids(JToken items) => items.Select(e => (long)e["id"]).OrderBy(i => i).ToArray();
    }

    public class EventsTests
    {
        [Fact]
        public async Task EventsOfAnEntityCoverItsDescendantsAndTheDayAddsItsClosedOnes()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            var recent = await client.Post("api/events/events", EvData.Context(EvData.SiteA, true));
            Assert.Equal(new long[] { 1, 2 }, EvData.Ids(recent));
            var first = recent.Single(e => (long)e["id"] == 1);
            Assert.Equal(JTokenType.Null, first["endTime"].Type);
            Assert.Equal("Overflow", (string)first["eventType"]);
            Assert.Equal(12.5, (double)first["displayValue"]["value"]);
            Assert.Equal(new DateTime(2024, 5, 1, 11, 0, 0), (DateTime)recent.Single(e => (long)e["id"] == 2)["endTime"]);

            Assert.Equal(new long[] { 3 }, EvData.Ids(await client.Post("api/events/events", EvData.Context(null, false, "2024-04-29"))));
            Assert.Equal(new long[] { 2 }, EvData.Ids(await client.Post("api/events/events", EvData.Context(EvData.Gauge, true))));
        }

        [Fact]
        public async Task MostCriticalSeverityIsTheLowestOfTheEntityAndNeedsAnEntity()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            Assert.Equal(0, (int)(await client.Post("api/events/MostCriticalEventSeverity", EvData.Context(EvData.SiteA, true)))["severity"]);
            Assert.Equal(1, (int)(await client.Post("api/events/MostCriticalEventSeverity", EvData.Context(EvData.Gauge, true)))["severity"]);
            Assert.Equal(2, (int)(await client.Post("api/events/MostCriticalEventSeverity", EvData.Context(EvData.SiteA, false, "2024-04-29")))["severity"]);
            Assert.Equal(JTokenType.Null, (await client.Post("api/events/MostCriticalEventSeverity", EvData.Context(EvData.Gauge, false, "2024-04-30")))["severity"].Type);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Post("api/events/MostCriticalEventSeverity", EvData.Context(null, true)));
            Assert.Equal("Entity Id cannot be null.", error.Message);
        }

        [Fact]
        public async Task EventDetailsGiveOccurrencesEntityAndAChartWindowOfTwiceTheDuration()
        {
            using var host = EvData.Host();
            var details = await host.CreateClient().Get("api/events/eventDetails?id=2");

            Assert.Equal(new[] { 20.0, 10.0 }, details["event"]["occurrences"].Select(o => (double)o["displayValue"]["value"]));
            Assert.Equal("Gauge R1", (string)details["entity"]["name"]);
            Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), (DateTime)details["chartStartTime"]);
            Assert.Equal(new DateTime(2024, 5, 1, 13, 0, 0), (DateTime)details["chartEndTime"]);
            Assert.Equal(2, details["chartConfiguration"]["verticalAnnotations"].Count());
            Assert.Equal(new[] { 2, 3 }, details["event"]["eventActions"].Select(a => (int)a));

            await Assert.ThrowsAsync<InvalidOperationException>(() => host.CreateClient().Get("api/events/eventDetails?id=999"));
        }

        [Fact]
        public async Task QueryOptionsListTypesStatusesSeveritiesAndTheDefaultQuery()
        {
            using var host = EvData.Host();
            var options = await host.CreateClient().Get("api/events/eventQueryOptions");

            Assert.Equal("Overflow", (string)options["types"].Single()["description"]);
            Assert.Equal(7, options["statuses"].Count());
            Assert.Equal(new[] { "Critical", "Warning", "Information" }, options["severities"].Select(s => (string)s["description"]));
            Assert.Equal(new[] { 1, 3 }, options["defaultQuery"]["statuses"].Select(s => (int)s));
        }

        [Fact]
        public async Task SearchFiltersByPeriodSeverityTypeStatusAndNode()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            Assert.Equal(new long[] { 1 }, EvData.Ids(await client.Post("api/events/eventQuery",
                """{"StartTime":"2024-05-01T00:00:00Z","EndTime":"2024-05-02T00:00:00Z","Severities":["Critical"],"Types":["22222222-2222-2222-2222-222222222222"]}""")));
            Assert.Equal(new long[] { 2 }, EvData.Ids(await client.Post("api/events/eventQuery", $$"""{"NodeId":"{{EvData.Gauge}}"}""")));
            Assert.Equal(new long[] { 3 }, EvData.Ids(await client.Post("api/events/eventQuery", """{"Statuses":[4]}""")));

            var error = await Assert.ThrowsAsync<ArgumentException>(() => client.Post("api/events/eventQuery", """{"NodeId":"abc"}"""));
            Assert.Equal("NodeId", error.ParamName);
        }

        [Fact]
        public async Task StatusChangesAreStoredAndShownSingleAndBulk()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            var changed = await client.Post("api/events/changeEventStatus", """{"EventId":1,"StatusId":2}""");
            Assert.Equal("Confirmed", (string)changed["event"]["status"]["name"]);
            Assert.Equal(JTokenType.Null, changed["chartConfiguration"].Type);
            Assert.Empty(changed["event"]["eventActions"]);

            var bulk = await client.Post("api/events/changeEventStatusBulk", """{"ListEventId":[1,2],"StatusId":4}""");
            Assert.All(bulk, d => Assert.Equal(4, (int)d["event"]["status"]["id"]));
            Assert.Empty(await client.Post("api/events/events", EvData.Context(EvData.SiteA, true)));

            // Bulk changes are applied one by one: the known id stays changed when a later one fails.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.Post("api/events/changeEventStatusBulk", """{"ListEventId":[2,999],"StatusId":5}"""));
            Assert.Equal("Rejected", (string)(await client.Get("api/events/eventDetails?id=2"))["event"]["status"]["name"]);
        }

        [Theory]
        [InlineData(1, new int[] { 1 })]
        [InlineData(2, new int[] { 0 })]
        [InlineData(3, new int[] { 2, 3 })]
        [InlineData(4, new int[] { 2 })]
        [InlineData(5, new int[] { 3 })]
        [InlineData(6, new int[0])]
        public async Task ManagersAreOfferedTheActionsOfTheStatus(int status, int[] actions)
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            await client.Post("api/events/changeEventStatus", $$"""{"EventId":1,"StatusId":{{status}}}""");
            Assert.Equal(actions, (await client.Get("api/events/eventDetails?id=1"))["event"]["eventActions"].Select(a => (int)a));
        }

        [Fact]
        public async Task PermissionsDecideActionsAndRefusals()
        {
            using (var viewer = EvData.Host("\"EventsViewer\""))
            {
                var client = viewer.CreateClient();
                Assert.All(await client.Post("api/events/events", EvData.Context(null, true)), e => Assert.Empty(e["eventActions"]));
                var response = await client.PostAsync("api/events/changeEventStatus", new StringContent("""{"EventId":1,"StatusId":2}""", Encoding.UTF8, "application/json"));
                Assert.Equal(403, (int)response.StatusCode);
            }

            // An administrator passes [Grant] but the code checks the profile permissions itself.
            using (var admin = EvData.Host("", "Admin"))
            {
                var client = admin.CreateClient();
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (await client.Get("api/events/eventQueryOptions"))["statuses"].Select(s => (int)s["value"]));
                var error = await Assert.ThrowsAsync<NotSupportedException>(() => client.Get("api/events/eventDetails?id=2"));
                Assert.Equal("Insufficient user privileges", error.Message);
                await Assert.ThrowsAsync<NotSupportedException>(() => client.Post("api/events/changeEventStatus", """{"EventId":1,"StatusId":2}"""));
            }
        }

        [Fact]
        public async Task NodeElementsCountTheOpenEventsOfEachNodeBySeverity()
        {
            using var host = EvData.Host("\"EventsViewer\",\"ViewData\"");
            var elements = await host.CreateClient().Post("api/data/node/elements", EvData.Context(EvData.SiteA, true));

            var gauge = elements.Single();
            Assert.Equal("Gauge R1", (string)gauge["name"]);
            Assert.Equal(new[] { 0, 1, 0 }, new[] { (int)gauge["criticalEvents"], (int)gauge["warningEvents"], (int)gauge["informationEvents"] });
        }

        [Fact]
        public async Task AlarmsActiveAndHistoryInAPeriod()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();

            Assert.Equal(new long[] { 101 }, EvData.Ids(await client.Get("api/alarms/active")));
            Assert.Equal(new long[] { 101, 102 }, EvData.Ids(await client.Get("api/alarms/history?startTime=2024-04-30T00:00:00Z&endTime=2024-05-02T00:00:00Z")));
            Assert.Equal(new long[] { 101 }, EvData.Ids(await client.Get("api/alarms/history?startTime=2024-05-01T00:00:00Z&endTime=2024-05-02T00:00:00Z")));

            var error = await Assert.ThrowsAsync<ArgumentException>(() => client.Get("api/alarms/history?startTime=yesterday&endTime=2024-05-02T00:00:00Z"));
            Assert.Equal("startTime", error.ParamName);
        }

        [Fact]
        public async Task AcknowledgeRecordsTheCurrentUserAndDoesNothingWithoutOne()
        {
            using var host = EvData.Host();
            var client = host.CreateClient();
            var userFile = Path.Combine(host.DataDirectory, "user.json");

            File.WriteAllText(userFile, EvData.User(name: ""));
            File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow.AddSeconds(2));
            await client.Post("api/alarms/acknowledge", """[{"Id":101}]""");
            Assert.Equal(new long[] { 101 }, EvData.Ids(await client.Get("api/alarms/active")));

            File.WriteAllText(userFile, EvData.User());
            File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow.AddSeconds(5));
            await client.Post("api/alarms/acknowledge", """[{"Id":101},{"Id":999}]""");
            Assert.Empty(await client.Get("api/alarms/active"));
            var alarm = host.Services.GetRequiredService<IAlarmManager>().Get(new AlarmSampleQuery()).Single(a => a.Id == 101);
            Assert.Equal("alice", alarm.AcknowledgedBy);
        }
    }
}
