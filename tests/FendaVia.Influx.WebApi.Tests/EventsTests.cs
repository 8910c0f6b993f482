/*
 * Exercises the events and alarms endpoints through EvHost. EvHost starts the seeded host with a
 * logger that keeps each exception the server logs and rethrows it from the call that caused it,
 * so failures show up as the server's own exception types. EvData holds the shared seed and builds
 * user profiles and time-context bodies; tests vary the permissions or the role to see which
 * actions and refusals follow. Several tests change stored state in sequence, such as event
 * statuses or the current user file, and then read it back through other routes.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using FendaVia.Em2s.Alarms;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;
using static FendaVia.Influx.WebApi.Tests.EvData;

namespace FendaVia.Influx.WebApi.Tests
{
    // Site A (station) holds gauge R1 (series R1-RAIN). Events: 1 New Critical on A, 2 Over Warning on R1 with two
    // occurrences, 3 Closed Information on A the 29th. Alarms: 101 ended, not acknowledged (active); 102 acknowledged.
    internal static class EvData
    {
        public const string SiteA = "11111111-1111-1111-1111-111111111111";
        public const string Gauge = "33333333-3333-3333-3333-333333333333";
        private const string Series = "44444444-4444-4444-4444-444444444444";
        public const string Overflow = "22222222-2222-2222-2222-222222222222";
        /// <summary>
        /// Sample is the opening half of a sample object. Each use in Entities closes it with the
        /// hour, then the value and a closing brace.
        /// </summary>
        private const string Definition = "66666666-6666-6666-6666-666666666666", Sample = "{\"IsValid\":true,\"Time\":\"2024-05-01T";
        /// <summary>
        /// Already quoted and comma-separated, so it drops straight into a JSON array. Tests pass a
        /// single quoted name or an empty string instead.
        /// </summary>
        public const string AllPermissions = "\"EventsViewer\",\"EventsManagerPermission\",\"Alarms\",\"AlarmsManager\"";

        /// <summary>
        /// With $$, the doubled braces interpolate the ids and Sample while single braces stay
        /// literal JSON. The rain series has four valid samples plus one forecast sample, event 2
        /// has two occurrences quantified 20 and 10, and only alarm 102 has an acknowledgement
        /// time.
        /// </summary>
        public const string Entities = $$"""
        [{"$type":"Station","Id":"{{SiteA}}","Name":"Site A","Mnemonic":"SITE-A"},
        {"$type":"RainGauge","Id":"{{Gauge}}","Name":"Gauge R1","Mnemonic":"R1","Parent":"{{SiteA}}","RawRainTimeSeries":"{{Series}}"},
        {"$type":"ScalarTimeSeries","Id":"{{Series}}","Name":"R1 raw rain","Mnemonic":"R1-RAIN","Samples":[{{Sample}}00:00:00Z","Value":1.5},
        {{Sample}}01:00:00Z","Value":4.0},{{Sample}}02:00:00Z","Value":2.5},{{Sample}}03:00:00Z","Value":0.5}],
        "Forecasts":[{"Forecast":{"Time":"2024-05-01T03:00:00Z"},"DataSamples":[{{Sample}}04:00:00Z","Value":6.0}]}]},
        {"$type":"PublicApiKey","ApiKey":"demo-key"},
        {"$type":"EventType","Id":"{{Overflow}}","Name":"Overflow"},
        {"$type":"EventDefinition","Id":"{{Definition}}","Name":"Overflow detected","EventType":"{{Overflow}}","Category":"Hydraulic",
        "StandardEventType":"Overflow","QuantificationUnit":"Volume"},
        {"$type":"Event","Id":1,"Entity":"{{SiteA}}","Definition":"{{Definition}}","Severity":"Critical","Status":"New",
        "StartTime":"2024-05-01T08:00:00Z","Quantification":12.5},
        {"$type":"Event","Id":2,"Entity":"{{Gauge}}","Definition":"{{Definition}}","Severity":"Warning","Status":"Over",
        "StartTime":"2024-05-01T10:00:00Z","EndTime":"2024-05-01T11:00:00Z","Occurrences":[
        {"StartTime":"2024-05-01T10:00:00Z","EndTime":"2024-05-01T10:30:00Z","Quantification":20},
        {"StartTime":"2024-05-01T10:45:00Z","EndTime":"2024-05-01T11:00:00Z","Quantification":10}]},
        {"$type":"Event","Id":3,"Entity":"{{SiteA}}","Definition":"{{Definition}}","Severity":"Information","Status":"Closed",
        "StartTime":"2024-04-29T09:00:00Z","EndTime":"2024-04-29T10:00:00Z"},
        {"$type":"AlarmLog","Alarms":[{"Id":101,"Time":"2024-05-01T06:00:00Z","EndTime":"2024-05-01T07:00:00Z"},
        {"Id":102,"Time":"2024-04-30T12:00:00Z","EndTime":"2024-04-30T13:00:00Z","AcknowledgedTime":"2024-04-30T12:30:00Z"}]},
        {"$type":"InstantIndicator","Name":"TotalRain","EntityType":"RainGauge","TimeSeries":"RawRainTimeSeries","Aggregation":"Sum"},
        {"$type":"ScalarIndicator","Name":"RainPer2h","EntityType":"RainGauge","TimeSeries":"RawRainTimeSeries","Aggregation":"Max","Step":"02:00:00"}]
        """;

        /// <summary>
        /// permissions is pasted raw into the array, so an empty string gives a profile with no
        /// permissions at all.
        /// </summary>
        public static string User(string permissions = AllPermissions, string role = "Operator", string name = "alice") =>
            $"{{\"name\":\"{name}\",\"roles\":[\"{role}\"],\"permissions\":[{permissions}]}}";

        public static EvHost Host(string permissions = AllPermissions, string role = "Operator", string entities = Entities) =>
            new EvHost(new HostFactory(entities, User(permissions, role)));

        /// <summary>
        /// A null entity leaves EntityId out of the body. MostCriticalEventSeverity refuses such a
        /// body, while the events route accepts it and covers every entity.
        /// </summary>
        public static string Context(string entity, bool mostRecent, string day = "2024-05-01") =>
            $"{{{(entity == null ? "" : $"\"EntityId\":\"{entity}\",")}\"TimeContext\":{{\"UseMostRecentValues\":{(mostRecent ? "true" : "false")},\"QueryTime\":\"{day}T12:00:00Z\"}}}}";

        /// <summary>
        /// Sorts the ids so that assertions do not depend on the order of the answer.
        /// </summary>
        public static long[] Ids(JToken items) => items.Select(e => (long)e["id"]).OrderBy(i => i).ToArray();
    }

    // The started host; its calls give the JSON answer, or rethrow the exception the server logged for the request.
    internal sealed class EvHost : ILoggerProvider, ILogger, IDisposable
    {
        /// <summary>
        /// Exceptions logged by the server during the current call. Access is locked because the
        /// server may log on other threads while the test thread reads the list.
        /// </summary>
        private readonly List<Exception> errors = new List<Exception>();
        /// <summary>
        /// Derived from the given factory with this object added as a logging provider; the client
        /// and the services come from it, not from Factory.
        /// </summary>
        private readonly WebApplicationFactory<Program> app;

        public EvHost(HostFactory factory)
        {
            Factory = factory;
            // Adding this object as the provider means every logger the host creates is this same
            // instance.
            app = factory.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(this)));
            Client = app.CreateClient();
        }

        public HostFactory Factory { get; }
        public HttpClient Client { get; }
        public IServiceProvider Services => app.Services;

        public Task<JToken> Get(string url) => Read(Client.GetAsync(url));
        public Task<JToken> Post(string url, string json) => Read(Client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")));

        /// <summary>
        /// Clears the previous call's errors before awaiting, so only exceptions logged during this
        /// request are rethrown; the last one is thrown with its original stack trace. Without a
        /// logged exception, a non-success status such as 403 throws HttpRequestException from
        /// EnsureSuccessStatusCode. An empty body gives null. Calls on one host must not overlap,
        /// since each one clears the shared list.
        /// </summary>
        private async Task<JToken> Read(Task<HttpResponseMessage> call)
        {
            lock (errors) errors.Clear();
            var response = await call;
            lock (errors) if (errors.Count > 0) ExceptionDispatchInfo.Throw(errors[^1]);
            var text = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        ILogger ILoggerProvider.CreateLogger(string categoryName) => this;
        void ILogger.Log<TState>(LogLevel level, EventId id, TState state, Exception exception, Func<TState, Exception, string> format)
        {
            // Log entries without an exception object are ignored.
            if (exception != null) lock (errors) errors.Add(exception);
        }
        /// <summary>
        /// Only Error and above are enabled, so lower levels are not collected.
        /// </summary>
        bool ILogger.IsEnabled(LogLevel level) => level >= LogLevel.Error;
        IDisposable ILogger.BeginScope<TState>(TState state) => null;
        public void Dispose()
        {
            // The derived host is disposed before the factory it came from.
            app.Dispose();
            Factory.Dispose();
        }
    }

    public class EventsTests
    {
        [Fact]
        public async Task EventsOfAnEntityCoverItsDescendantsAndTheDayAddsItsClosedOnes()
        {
            using var host = Host();

            // Most recent values for Site A include event 2, which is on gauge R1, a child of Site
            // A, but not the closed event 3 from an earlier day.
            var recent = await host.Post("api/events/events", Context(SiteA, true));
            Assert.Equal(new long[] { 1, 2 }, Ids(recent));
            var first = recent.Single(e => (long)e["id"] == 1);
            // Event 1 has no end time, and its display value is its quantification, 12.5.
            Assert.Equal(JTokenType.Null, first["endTime"].Type);
            Assert.Equal(12.5, (double)first["displayValue"]["value"]);
            Assert.Equal(new DateTime(2024, 5, 1, 11, 0, 0), (DateTime)recent.Single(e => (long)e["id"] == 2)["endTime"]);

            // Without an entity and with a fixed query day, only that day's closed event 3 comes
            // back; events 1 and 2 start two days later.
            Assert.Equal(new long[] { 3 }, Ids(await host.Post("api/events/events", Context(null, false, "2024-04-29"))));
            // Asking for the gauge returns only its own event, not its parent's.
            Assert.Equal(new long[] { 2 }, Ids(await host.Post("api/events/events", Context(Gauge, true))));
        }

        [Fact]
        public async Task MostCriticalSeverityIsTheLowestOfTheEntityAndNeedsAnEntity()
        {
            using var host = Host();

            // The severity is read as nullable, so a null in the answer comes back as null.
            async Task<int?> Severity(string entity, bool recent, string day = "2024-05-01") =>
                (int?)(await host.Post("api/events/MostCriticalEventSeverity", Context(entity, recent, day)))["severity"];

            // The expected values trace the seeded severities: Critical event 1 gives 0, Warning
            // event 2 gives 1, and Information event 3 on its own day gives 2. The gauge has no
            // event on the day before event 2, so it gets null.
            Assert.Equal(new int?[] { 0, 1, 2, null }, new[] { await Severity(SiteA, true), await Severity(Gauge, true),
                await Severity(SiteA, false, "2024-04-29"), await Severity(Gauge, false, "2024-04-30") });
            // EvHost.Read rethrows the server's InvalidOperationException with its message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Post("api/events/MostCriticalEventSeverity", Context(null, true)));
            Assert.Equal("Entity Id cannot be null.", error.Message);
        }

        [Fact]
        public async Task EventDetailsGiveOccurrencesEntityAndAChartWindowOfTwiceTheDuration()
        {
            using var host = Host();
            var details = await host.Get("api/events/eventDetails?id=2");

            // Each occurrence shows its own quantification as its display value.
            Assert.Equal(new[] { 20.0, 10.0 }, details["event"]["occurrences"].Select(o => (double)o["displayValue"]["value"]));
            Assert.Equal("Gauge R1", (string)details["entity"]["name"]);
            // Event 2 runs for one hour, 10:00 to 11:00, and the chart window adds twice that on
            // each side: 10:00 - 2 h = 08:00 and 11:00 + 2 h = 13:00.
            Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), (DateTime)details["chartStartTime"]);
            Assert.Equal(new DateTime(2024, 5, 1, 13, 0, 0), (DateTime)details["chartEndTime"]);
            Assert.Equal(2, details["chartConfiguration"]["verticalAnnotations"].Count());
            // Event 2's seeded status offers actions 2 and 3 to a manager.
            Assert.Equal(new[] { 2, 3 }, details["event"]["eventActions"].Select(a => (int)a));

            // An unknown id fails on the server with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get("api/events/eventDetails?id=999"));
        }

        [Fact]
        public async Task QueryOptionsListTypesStatusesSeveritiesAndTheDefaultQuery()
        {
            using var host = Host();
            var options = await host.Get("api/events/eventQueryOptions");

            Assert.Equal("Overflow", (string)options["types"].Single()["description"]);
            // Seven statuses are offered with every permission.
            // PermissionsDecideActionsAndRefusals shows an administrator without permissions
            // getting five.
            Assert.Equal(7, options["statuses"].Count());
            Assert.Equal(new[] { "Critical", "Warning", "Information" }, options["severities"].Select(s => (string)s["description"]));
            Assert.Equal(new[] { 1, 3 }, options["defaultQuery"]["statuses"].Select(s => (int)s));
        }

        [Fact]
        public async Task SearchFiltersByPeriodSeverityTypeStatusAndNode()
        {
            using var host = Host();

            // The filters combine: within the day, Critical severity and the Overflow type leave
            // only event 1.
            Assert.Equal(new long[] { 1 }, Ids(await host.Post("api/events/eventQuery",
                $$"""{"StartTime":"2024-05-01T00:00:00Z","EndTime":"2024-05-02T00:00:00Z","Severities":["Critical"],"Types":["{{Overflow}}"]}""")));
            // A node filter on the gauge keeps only the gauge's event.
            Assert.Equal(new long[] { 2 }, Ids(await host.Post("api/events/eventQuery", $$"""{"NodeId":"{{Gauge}}"}""")));
            // Status 4 selects event 3, the only event seeded as Closed.
            Assert.Equal(new long[] { 3 }, Ids(await host.Post("api/events/eventQuery", """{"Statuses":[4]}""")));

            // A node id that is not a GUID fails with an ArgumentException naming NodeId.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => host.Post("api/events/eventQuery", """{"NodeId":"abc"}"""));
            Assert.Equal("NodeId", error.ParamName);
        }

        [Fact]
        public async Task StatusChangesAreStoredAndShownSingleAndBulk()
        {
            using var host = Host();

            // The answer to a single change shows the new status name but has no chart
            // configuration and no actions, although eventDetails offers action 0 for status 2.
            var changed = await host.Post("api/events/changeEventStatus", """{"EventId":1,"StatusId":2}""");
            Assert.Equal("Confirmed", (string)changed["event"]["status"]["name"]);
            Assert.Equal(JTokenType.Null, changed["chartConfiguration"].Type);
            Assert.Empty(changed["event"]["eventActions"]);

            // Status 4 on both events removes them from Site A's most recent list.
            var bulk = await host.Post("api/events/changeEventStatusBulk", """{"ListEventId":[1,2],"StatusId":4}""");
            Assert.All(bulk, d => Assert.Equal(4, (int)d["event"]["status"]["id"]));
            Assert.Empty(await host.Post("api/events/events", Context(SiteA, true)));

            // Bulk changes are applied one by one: the known id stays changed when a later one fails.
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.Post("api/events/changeEventStatusBulk", """{"ListEventId":[2,999],"StatusId":5}"""));
            Assert.Equal("Rejected", (string)(await host.Get("api/events/eventDetails?id=2"))["event"]["status"]["name"]);
        }

        [Fact]
        public async Task ManagersAreOfferedTheActionsOfTheStatus()
        {
            using var host = Host();
            // expected[i] lists the action ids offered for status i + 1; status 6 offers none.
            var expected = new[] { "1", "0", "2,3", "2", "3", "" };
            for (var status = 1; status <= 6; status++)
            {
                // Post throws if a change is refused, so each status from 1 to 6 must be settable
                // in this order.
                await host.Post("api/events/changeEventStatus", $$"""{"EventId":1,"StatusId":{{status}}}""");
                Assert.Equal(expected[status - 1], string.Join(",", (await host.Get("api/events/eventDetails?id=1"))["event"]["eventActions"]));
            }
        }

        [Fact]
        public async Task PermissionsDecideActionsAndRefusals()
        {
            // A viewer sees events but is offered no actions. A status change is refused with 403
            // and no logged exception, so the error comes from EnsureSuccessStatusCode.
            using (var viewer = Host("\"EventsViewer\""))
            {
                Assert.All(await viewer.Post("api/events/events", Context(null, true)), e => Assert.Empty(e["eventActions"]));
                var refused = await Assert.ThrowsAsync<HttpRequestException>(() => viewer.Post("api/events/changeEventStatus", """{"EventId":1,"StatusId":2}"""));
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            }

            // An administrator passes [Grant] but the code checks the profile permissions itself.
            using (var admin = Host("", "Admin"))
            {
                // Without permissions, the options list only statuses 1 to 5.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (await admin.Get("api/events/eventQueryOptions"))["statuses"].Select(s => (int)s["value"]));
                var error = await Assert.ThrowsAsync<NotSupportedException>(() => admin.Get("api/events/eventDetails?id=2"));
                Assert.Equal("Insufficient user privileges", error.Message);
                Assert.Equal("Insufficient user privileges", (await Assert.ThrowsAsync<NotSupportedException>(() => admin.Post("api/events/events", Context(null, true)))).Message);
                await Assert.ThrowsAsync<NotSupportedException>(() => admin.Post("api/events/changeEventStatus", """{"EventId":1,"StatusId":2}"""));
            }
        }

        [Fact]
        public async Task AlarmsActiveAndHistoryInAPeriod()
        {
            using var host = Host();

            Assert.Equal(new long[] { 101 }, Ids(await host.Get("api/alarms/active")));
            // A window that opens a day earlier includes alarm 102; the later window keeps only
            // 101.
            Assert.Equal(new long[] { 101, 102 }, Ids(await host.Get("api/alarms/history?startTime=2024-04-30T00:00:00Z&endTime=2024-05-02T00:00:00Z")));
            Assert.Equal(new long[] { 101 }, Ids(await host.Get("api/alarms/history?startTime=2024-05-01T00:00:00Z&endTime=2024-05-02T00:00:00Z")));

            // An unparsable start fails with an ArgumentException naming startTime.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => host.Get("api/alarms/history?startTime=yesterday&endTime=2024-05-02T00:00:00Z"));
            Assert.Equal("startTime", error.ParamName);
        }

        [Fact]
        public async Task AcknowledgeRecordsTheCurrentUserAndDoesNothingWithoutOne()
        {
            using var host = Host();
            // The test rewrites the profile file user.json in the host's data directory between
            // calls.
            var userFile = Path.Combine(host.Factory.DataDirectory, "user.json");

            File.WriteAllText(userFile, User(name: ""));
            // Each rewrite is given a later write time than the one before: +2 s, then +5 s from
            // now.
            File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow.AddSeconds(2));
            // With an empty user name the call returns normally, with no logged exception, yet
            // alarm 101 stays active.
            await host.Post("api/alarms/acknowledge", """[{"Id":101}]""");
            Assert.Equal(new long[] { 101 }, Ids(await host.Get("api/alarms/active")));

            File.WriteAllText(userFile, User());
            File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow.AddSeconds(5));
            // The unknown id 999 does not make the call fail.
            await host.Post("api/alarms/acknowledge", """[{"Id":101},{"Id":999}]""");
            Assert.Empty(await host.Get("api/alarms/active"));
            // The alarm manager taken from the host's services shows the default profile's name as
            // the acknowledging user.
            var alarm = host.Services.GetRequiredService<IAlarmManager>().Get(new AlarmSampleQuery()).Single(a => a.Id == 101);
            Assert.Equal("alice", alarm.AcknowledgedBy);
        }
    }
}
