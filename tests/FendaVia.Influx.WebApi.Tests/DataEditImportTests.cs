/*
 * Integration tests that start an in-process web host through HostFactory, seeded with the
 * Entities JSON and a user description, and drive the data-edit and import endpoints over HTTP,
 * reading answers as Newtonsoft JTokens. Small builders (S, E, F, EditSave, Period, TableQuery)
 * assemble the seed and request JSON as strings. Send returns status and body without asserting,
 * for the error-code checks, while Json requires 200 and parses the body. Samples and FormColumn
 * read values back through the table editor and the form view after a write. Every test builds its
 * own host from the same seed, and an import preview answer is posted back verbatim to verify and
 * save.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.WorkUnits.Production;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    // A data import of another kind than CSV: the file is the time, without a zone, of one valid sample.
    public class LineDataImport : DataImportBase
    {
        /// <summary>
        /// Decodes the whole file as UTF-8 and parses it with the invariant culture, so text with
        /// no zone yields a DateTime of Unspecified kind, which the preview test expects back
        /// unshifted as UTC. Text that is not a date makes DateTime.Parse throw FormatException.
        /// Every import gives one valid sample of value 1 in a series named Value.
        /// </summary>
        public override DataImportedResult Parse(byte[] content) => new DataImportedResult
        {
            ImportedSeries = new[] { new DataImportedSeries { Series = new DataImportSeries { Name = "Value" }, Samples = new[] {
                new DataImportedDataSample { ImportedTime = DateTime.Parse(Encoding.UTF8.GetString(content), CultureInfo.InvariantCulture), Value = 1, IsValid = true } } } }
        };
    }

    // Data edit forms, scalar table editor, configuration import and CSV data import (api/dataEdit, api/import).
    public class DataEditImportTests
    {
        /// <summary>
        /// Puts n in the last GUID group as 12 lowercase hex digits: G(0xa1) gives …0000000000a1
        /// and G(0x11) gives …000000000011. DataModelHost.G formats n as decimal instead, so the
        /// same n gives different ids in the two files.
        /// </summary>
        static string G(int n) => $"d0000000-0000-0000-0000-{n:x12}";

        /// <summary>
        /// Fixed ids shared by the seed JSON and the requests: three series, the form, the CSV
        /// import, the station, the two units and the quantity.
        /// </summary>
        static readonly string Ts1 = G(0x11), Ts2 = G(0x12), Ts3 = G(0x13), Form = G(0xa1), Csv = G(0xc1), Plant = G(0xf), M3 = G(1), Ls = G(2), Q = G(3);

        /// <summary>
        /// Builds one stored sample at the given hour of the first day. For example, S("02:00", 3,
        /// false) gives Time …T02:00:00Z, Value 3, IsValid false and Status Raw.
        /// </summary>
        static string S(string time, double value, bool valid = true, string status = "Raw") =>
            $"{{\"Time\":\"2024-01-01T{time}:00Z\",\"Value\":{value},\"IsValid\":{(valid ? "true" : "false")},\"Status\":\"{status}\"}}";

        // TS1: plain series edited by the form and the CSV import; TS2: one sample per edit status; TS3: stored in
        // m3/s, shown in l/s.
        static readonly string Entities = $@"[
 {{""$type"":""Unit"",""Id"":""{M3}"",""Name"":""m3/s"",""Symbol"":""m3/s""}},
 {{""$type"":""Unit"",""Id"":""{Ls}"",""Name"":""l/s"",""Symbol"":""l/s"",""Factor"":0.001}},
 {{""$type"":""Quantity"",""Id"":""{Q}"",""Name"":""Flow"",""Unit"":""{M3}"",""DisplayConfiguration"":{{""DisplayUnit"":""{Ls}""}}}},
 {{""$type"":""Station"",""Id"":""{Plant}"",""Name"":""Plant A""}},
 {{""$type"":""ScalarTimeSeries"",""Id"":""{Ts1}"",""Name"":""Inflow"",""Parent"":""{Plant}"",""Samples"":[{S("00:00", 1)},{S("01:00", 2)},{S("02:00", 3, false)},{S("03:00", 4)}]}},
 {{""$type"":""ScalarTimeSeries"",""Id"":""{Ts2}"",""Name"":""Statuses"",""Samples"":[{S("00:00", 5)},{S("00:00", 6, true, "User")},{S("01:00", 7, false)},{S("01:00", 7, true, "User")},
   {S("02:00", 8)},{S("02:00", 8, false, "User")},{S("03:00", 8)},{S("03:00", 9, true, "Reconstructed")},{S("04:00", 1, false)},{S("05:00", 1)}]}},
 {{""$type"":""ScalarTimeSeries"",""Id"":""{Ts3}"",""Name"":""Outflow"",""Quantity"":""{Q}"",""Samples"":[{S("00:00", 1)},{S("01:00", 2)}]}},
 {{""$type"":""DataEditForm"",""Id"":""{Form}"",""Name"":""Manual entry"",""Parent"":""{Plant}"",""Groups"":[{{""Name"":""Flows"",""Items"":[{{""TimeSeries"":[""{Ts1}""],""Min"":0,""Max"":100}}]}}]}},
 {{""$type"":""CSVDataImport"",""Id"":""{Csv}"",""Name"":""CSV flows"",""Parent"":""{Plant}"",""DataSeparator"":"";"",""TimeZone"":{{""$type"":""SystemTimeZone"",""Id"":""Europe/Paris""}},
   ""Series"":[{{""Name"":""Flow"",""TimeSeries"":""{Ts1}""}},{{""Name"":""Spare""}}]}}
]";

        // A sample of the table editor (value in display unit) and a value of a form.
        static string E(string time, int value, string more = "") => $"{{\"time\":\"2024-01-01T{time}:00Z\",\"value\":{{\"value\":{value}}}{more}}}";

        /// <summary>
        /// A form value is a bare number, unlike E, whose value is an object. F("01:00", 42) gives
        /// {"time":"…T01:00:00Z","value":42}, and the form save cuts its first brace so that a
        /// $type can be slipped in front.
        /// </summary>
        static string F(string time, int value) => $"{{\"time\":\"2024-01-01T{time}:00Z\",\"value\":{value}}}";

        /// <summary>
        /// Wraps the samples of one series for the table-editor save over 00:00 to 04:00. lockDate
        /// is pasted in raw, so callers pass either a quoted timestamp or the literal null.
        /// </summary>
        static string EditSave(string id, string lockDate, string samples) =>
            $"{{\"startTime\":\"2024-01-01T00:00:00Z\",\"endTime\":\"2024-01-01T04:00:00Z\",\"data\":[{{\"timeSeriesInformation\":{{\"id\":\"{id}\",\"lockDate\":{lockDate}}},\"dataSamples\":[{samples}]}}]}}";

        /// <summary>
        /// Assembly-qualified type name that the form save needs as $type on its values and that
        /// the form view returns as dataType.
        /// </summary>
        const string DoubleType = "FendaVia.Influx.WebApi.DataEdit.FormDoubleDataSampleResponse, FendaVia.Influx.WebApi";

        /// <summary>
        /// User descriptions for HostFactory: only Editor holds the manual data entry permission
        /// that the forms and imports require, while Viewer is a named user without it.
        /// </summary>
        const string Editor = "{\"name\":\"alice\",\"permissions\":[\"TimeSeriesManualDataEntry\"]}";
        const string Viewer = "{\"name\":\"bob\",\"permissions\":[\"Alarms\"]}";

        /// <summary>
        /// Form time context with query time 03:00 inside a 00:00 to 06:00 period. mostRecent sets
        /// useMostRecentValues, which the save test expects to stop the period from being cleared.
        /// </summary>
        static string Period(bool mostRecent = false) =>
            $"{{\"timeContext\":{{\"queryTime\":\"2024-01-01T03:00:00Z\",\"useMostRecentValues\":{(mostRecent ? "true" : "false")}}},\"startTime\":\"2024-01-01T00:00:00Z\",\"endTime\":\"2024-01-01T06:00:00Z\"}}";

        /// <summary>
        /// Table-editor read of one legacy scalar source, with end defaulting to the next midnight.
        /// dataSamplesType 3 returns edit statuses (0 to 14 in these tests), while 0 returns only
        /// valid 0 or invalid 1.
        /// </summary>
        static string TableQuery(string id, int type = 3, string end = "2024-01-02") =>
            $"{{\"startTime\":\"2024-01-01T00:00:00Z\",\"endTime\":\"{end}T00:00:00Z\",\"dataSources\":[{{\"dataSourceTypeName\":\"ScalarTimeSeriesDataSourceLegacy\",\"timeSeriesId\":\"{id}\",\"dataSamplesType\":{type}}}]}}";

        /// <summary>
        /// Returns the status and body without asserting, so that error codes can be checked; a
        /// null json sends the request with no content.
        /// </summary>
        static async Task<(HttpStatusCode Status, string Body)> Send(HttpClient client, string method, string url, string json = null)
        {
            var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url)
            {
                Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json")
            });
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Fails on anything but 200, with the status and body in the message, then parses the
        /// body.
        /// </summary>
        static async Task<JToken> Json(HttpClient client, string method, string url, string json = null)
        {
            var (status, body) = await Send(client, method, url, json);
            Assert.True(status == HttpStatusCode.OK, $"{status}: {body}");
            return JToken.Parse(body);
        }

        /// <summary>
        /// Reads a series through the table editor and keys the samples by UTC hour and minute, so
        /// the sample at T01:00:00Z sits under "01:00". ToDictionary throws if the answer holds two
        /// samples in the same minute.
        /// </summary>
        static async Task<Dictionary<string, JToken>> Samples(HttpClient client, string id, int type = 3) =>
            (await Json(client, "POST", "api/dataEdit/scalarDouble", TableQuery(id, type)))["data"][0]["dataSamples"]
                .ToDictionary(s => s["time"].ToObject<DateTime>().ToUniversalTime().ToString("HH:mm"), s => s);

        /// <summary>
        /// Reads the form over Period(), with query time 03:00 and most recent values off. The path
        /// walks down to the first item, parameter and column of the first form, which in this seed
        /// is the Flows item holding TS1.
        /// </summary>
        static async Task<JToken> FormColumn(HttpClient client) =>
            (await Json(client, "POST", "api/dataEdit/forms/time-series",
                $"{{\"formsId\":[\"{Form}\"],\"formColumns\":[{{\"id\":0}}],\"formTimeContext\":{Period()}}}"))[0]["items"][0]["parameters"][0]["columns"][0];

        [Fact]
        public async Task FormsAreListedOnlyWithTheManualEntryPermission()
        {
            using var host = new HostFactory(Entities, Editor);
            var forms = await Json(host.CreateClient(), "GET", "api/dataEdit/forms");
            // Only the seeded form exists, so the editor sees exactly one.
            Assert.Equal("Manual entry", (string)Assert.Single(forms)["name"]);

            using var viewer = new HostFactory(Entities, Viewer);
            // Without the permission the form list is empty rather than refused, unlike the import
            // list, which answers 403.
            Assert.Empty(await Json(viewer.CreateClient(), "GET", "api/dataEdit/forms"));
        }

        [Fact]
        public async Task FormValuesKeepValidSamplesUpToTheQueryTimeAndABadBodyIs400()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            var column = await FormColumn(client);
            // TS1 holds 1, 2, 3 (invalid) and 4 at 00:00 to 03:00. The invalid 02:00 is dropped,
            // and 03:00, equal to the query time, is kept.
            Assert.Equal(new[] { 1.0, 2, 4 }, column["data"].Select(d => (double)d["value"]));
            Assert.Equal(DoubleType, (string)column["dataType"]);

            // A body with none of the expected fields gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "POST", "api/dataEdit/forms/time-series", "{}")).Status);
        }

        [Fact]
        public async Task FormSaveClearsThePeriodWritesObservedAndForecastAndQueuesComputes()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            // Saves TS1 through Form, with mostRecent choosing the time context of Period.
            string Save(bool mostRecent, string data) =>
                $"{{\"formTimeContext\":{Period(mostRecent)},\"timeSeries\":[{{\"timeSeriesId\":\"{Ts1}\",\"editFormId\":\"{Form}\",\"data\":[{data}]}}]}}";
            // Only the first value carries $type, because F's leading brace is cut so the type can
            // open the object: {"$type":…,"time":…01:00…,"value":42}, followed by the 02:00 and
            // 05:00 values.
            var data = $"{{\"$type\":\"{DoubleType}\",{F("01:00", 42).Substring(1)},{F("02:00", 500)},{F("05:00", 7)}";
            Assert.Equal(HttpStatusCode.NoContent, (await Send(client, "PUT", "api/dataEdit/forms/time-series", Save(false, data))).Status);

            // 00:00 and 03:00 were cleared, 02:00 (above the item's max) is stored invalid, 05:00 is a forecast.
            var values = (await FormColumn(client))["data"].ToDictionary(d => d["time"].ToObject<DateTime>().ToUniversalTime().Hour, d => (double)d["value"]);
            // 02:00 is absent because the form view keeps only valid samples; 05:00, after the
            // 03:00 query time, is still shown.
            Assert.Equal(new Dictionary<int, double> { [1] = 42, [5] = 7 }, values);
            // The table editor still has 02:00, with status 10, the same status TS2 shows for a
            // sample the user made invalid.
            Assert.Equal(10, (int)(await Samples(client, Ts1))["02:00"]["validityStatus"]);

            // With the most recent values nothing is cleared.
            await Send(client, "PUT", "api/dataEdit/forms/time-series", Save(true, F("00:30", 8)));
            // 00:30 is added and 01:00 and 02:00 are kept; the 05:00 value saved before is not
            // among the samples the table editor reads here.
            Assert.Equal(new[] { "00:30", "01:00", "02:00" }, (await Samples(client, Ts1)).Keys);

            // Reads the non-public DispatchedRequests property of whatever factory the host
            // registered. If that type has no such property, GetProperty returns null and the test
            // fails with NullReferenceException.
            var factory = host.Services.GetRequiredService<IComputeDispatcherFactory>();
            var requests = (IEnumerable<string>)factory.GetType().GetProperty("DispatchedRequests", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(factory);
            // The forecast compute for TS1 is expected with the 03:00 query time as its issue
            // time.
            Assert.Contains(requests, r => r.StartsWith($"forecast {Ts1} issued 2024-01-01T03:00:00"));
        }

        [Fact]
        public async Task TableEditorShowsTheEditStatusOfEachSample()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            // An end far in the future is cut back, so the returned endTime is no later than now.
            var result = await Json(client, "POST", "api/dataEdit/scalarDouble", TableQuery(Ts2, 3, "2099-01-01"));
            Assert.True(result["endTime"].ToObject<DateTime>() <= DateTime.UtcNow);
            // One status per time of TS2, traced from the seed. At 00:00 a User sample changed the
            // value from 5 to 6, giving 12. At 01:00 the user made the same value valid, giving
            // 11, and at 02:00 made it invalid, giving 10. 03:00 is Reconstructed, giving 14;
            // 04:00 is raw invalid, giving 1; 05:00 is raw valid, giving 0.
            Assert.Equal(new[] { 12, 11, 10, 14, 1, 0 }, result["data"][0]["dataSamples"].Select(s => (int)s["validityStatus"]));

            // A source other than the enumerating one is read as a client result: valid or invalid only.
            Assert.Equal(new[] { 0, 0, 1, 0, 1, 0 }, (await Samples(client, Ts2, 0)).Values.Select(s => (int)s["validityStatus"]));
        }

        [Fact]
        public async Task TableEditorSaveKeepsLockedSamplesStoresCommentsAndRefusesAnUnknownSeries()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            await Send(client, "POST", "api/dataEdit/scalardouble/save", EditSave(Ts1, "\"2024-01-01T01:00:00Z\"",
                $"{E("01:00", 42, ",\"comments\":{\"comment\":\"fixed by hand\"}")},{E("02:00", 3, ",\"validityStatus\":11")},{E("03:00", 4)}"));
            var samples = await Samples(client, Ts1);
            // A sample at the lock date itself is saved, and a changed value reads back as 12.
            Assert.Equal((12, "fixed by hand"), ((int)samples["01:00"]["validityStatus"], (string)samples["01:00"]["comments"]["comment"]));
            // A status sent with an unchanged value is kept, and an unchanged valid value stays 0.
            Assert.Equal((11, 0), ((int)samples["02:00"]["validityStatus"], (int)samples["03:00"]["validityStatus"]));

            // 00:00 is before the lock: not saved; no lock date unlocks the series.
            // A sample at the end of the period is saved.
            await Send(client, "POST", "api/dataEdit/scalardouble/save", EditSave(Ts1, "null", $"{E("00:00", 99)},{E("04:00", 5)}"));
            var result = await Json(client, "POST", "api/dataEdit/scalarDouble", TableQuery(Ts1));
            // The lock applied here is the 01:00 one stored by the first save, not the null of
            // this request, so 00:00 still holds the seeded 1.
            Assert.Equal(1.0, (double)result["data"][0]["dataSamples"][0]["value"]["value"]);
            Assert.Equal(5.0, (double)result["data"][0]["dataSamples"].Last()["value"]["value"]);
            // After this save the series reports no lock date.
            Assert.Equal(JTokenType.Null, result["data"][0]["timeSeriesInformation"]["lockDate"].Type);

            var (status, body) = await Send(client, "POST", "api/dataEdit/scalardouble/save", EditSave(Guid.Empty.ToString(), "null", E("00:00", 1)));
            // The empty GUID matches no series, and the failure comes back as 500 with the message
            // in the body.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains($"No time series matches the Id : {Guid.Empty}", body);
        }

        [Fact]
        public async Task TableEditorEditsInTheDisplayUnit()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            // TS3 stores 1 m3/s and l/s has factor 0.001, so the value shows as 1 / 0.001 = 1000,
            // compared to 6 decimals.
            Assert.Equal(1000, (double)(await Samples(client, Ts3))["00:00"]["value"]["value"], 6);
            // 1000 l/s is the stored 1 m3/s unchanged, while 2500 l/s is 2.5 m3/s against the
            // stored 2.
            await Send(client, "POST", "api/dataEdit/scalardouble/save", EditSave(Ts3, "null", $"{E("00:00", 1000)},{E("01:00", 2500)}"));
            var samples = await Samples(client, Ts3);
            // So 00:00 stays 0 and 01:00 becomes 12, user-changed.
            Assert.Equal(new[] { 0, 12 }, samples.Values.Select(s => (int)s["validityStatus"]));
            Assert.Equal(1000, (double)samples["00:00"]["value"]["value"], 6);
            Assert.Equal(2500, (double)samples["01:00"]["value"]["value"], 6);
        }

        [Fact]
        public async Task ConfigurationImportAddsTheFileEntitiesOnValidate()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            // The uploaded file is the base64 of a JSON array holding one new CSV import under the
            // station.
            var file = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"[{{\"$type\":\"CSVDataImport\",\"Id\":\"d0000000-0000-0000-0000-0000000000c2\",\"Name\":\"Another import\",\"Parent\":\"{Plant}\"}}]"));
            // Opens an import session with the default profile before the file is started.
            await Send(client, "GET", "api/import/initialize?profileName=default");
            var (_, started) = await Send(client, "POST", "api/import/start", $"{{\"fileContent\":\"{file}\"}}");
            // Start only reports counts: the c2 import is new and replaces nothing.
            Assert.Contains("1 entities (1 new, 0 replaced)", started);
            // Until validate, listing all imports still gives only the seeded CSV flows.
            Assert.Single(await Json(client, "GET", "api/import/getImports?entityId="));

            Assert.Equal(HttpStatusCode.OK, (await Send(client, "POST", "api/import/validate")).Status);
            // After validate, the file's import is listed next to the seeded one.
            Assert.Equal(new[] { "Another import", "CSV flows" }, (await Json(client, "GET", "api/import/getImports?entityId=")).Select(e => (string)e["name"]));

            // An update toward the station with no file content reports 0 entities.
            var (_, updated) = await Send(client, "POST", "api/import/update", $"{{\"entityTargetId\":\"{Plant}\",\"fileContent\":null}}");
            Assert.Contains("0 entities", updated);

            using var anonymous = new HostFactory(Entities, "{\"name\":\"\"}");
            // A user with an empty name is answered with 401 rather than 403.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(anonymous.CreateClient(), "POST", "api/import/start", $"{{\"fileContent\":\"{file}\"}}")).Status);
        }

        [Fact]
        public async Task ImportDefinitionsAreListedAndDescribedForTheManualEntryPermissionOnly()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            // Listing under the station gives its one import, and an import has none under it.
            Assert.Equal(Csv, (string)Assert.Single(await Json(client, "GET", $"api/import/getImports?entityId={Plant}"))["id"]);
            Assert.Empty(await Json(client, "GET", $"api/import/getImports?entityId={Csv}"));

            var definition = await Json(client, "GET", $"api/import/getImport?entityId={Csv}");
            // The definition carries the CSV separator and, for the first column, TS1 from the
            // seed's Flow series.
            Assert.Equal((";", Ts1), ((string)definition["columnSeparator"], (string)definition["columns"][0]["timeSeriesId"]));
            // A series is not an import, so its definition comes back with null columns.
            Assert.Equal(JTokenType.Null, (await Json(client, "GET", $"api/import/getImport?entityId={Ts1}"))["columns"].Type);

            using var viewer = new HostFactory(Entities, Viewer);
            // Without the manual entry permission the import list is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(viewer.CreateClient(), "GET", "api/import/getImports?entityId=")).Status);
        }

        const string CsvText = "Time;Flow;Spare\n2024-01-01 05:00;5.5;1\n2024-07-01 06:00;7,25\n2024-01-01T09:00:00Z;abc\nbad;1\n";

        /// <summary>
        /// Posts CsvText as base64 for the seeded CSV import; the JSON answer is what verify and
        /// save take back.
        /// </summary>
        static Task<JToken> Preview(HttpClient client) =>
            Json(client, "POST", "api/import/postImport", JObject.FromObject(new { entityId = Csv, content = Convert.ToBase64String(Encoding.UTF8.GetBytes(CsvText)) }).ToString());

        [Fact]
        public async Task ImportPreviewGivesUtcRowsPerTimeAndCountsInvalidCells()
        {
            using var host = new HostFactory(Entities, Editor);
            var preview = await Preview(host.CreateClient());

            // Local times of Europe/Paris (winter +1, summer +2); a time with a zone is kept.
            Assert.Equal(new[] { "2024-01-01T04:00:00Z", "2024-01-01T09:00:00Z", "2024-07-01T04:00:00Z" },
                preview["rows"].Select(r => r["time"].ToObject<DateTime>().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")));
            // Flow has one bad cell, abc, while 7,25 with a comma is not counted; a missing Spare
            // cell is no error.
            Assert.Equal(new[] { 1, 0 }, preview["columns"].Select(c => (int)c["validationErrors"]));
            // The 09:00 row has no second cell, so it is null.
            Assert.Equal(JTokenType.Null, preview["rows"][1]["columns"][1].Type);
            Assert.Equal("Line 5: 'bad' is not a date and time.", (string)Assert.Single(preview["errors"]));

            // An import of another kind has no time zone: its times are UTC.
            using var other = new HostFactory($"[{{\"$type\":\"LineDataImport\",\"Id\":\"{G(0xc3)}\"}}]", Editor);
            var rows = (await Json(other.CreateClient(), "POST", "api/import/postImport",
                JObject.FromObject(new { entityId = G(0xc3), content = Convert.ToBase64String(Encoding.UTF8.GetBytes("2024-01-01 05:00")) }).ToString()))["rows"];
            // 05:00 with no zone comes back as 05:00 UTC, not shifted as the CSV rows are.
            Assert.Equal("2024-01-01T05:00:00Z", rows.Single()["time"].ToObject<DateTime>().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        [Fact]
        public async Task ImportVerifyWarnsThenSaveStoresTheValidCells()
        {
            using var host = new HostFactory(Entities, Editor);
            var client = host.CreateClient();
            var preview = (await Preview(client)).ToString();

            // Verify takes the preview unchanged and answers with warnings.
            var warnings = (await Json(client, "POST", "api/import/verify", preview)).Select(w => (string)w["message"]);
            // The one invalid cell is abc, and the Spare column has no TimeSeries in the seed, so
            // its values have nowhere to go.
            Assert.Equal(new[] { "1 value(s) are not valid and will not be saved.", "No time series to save the values to." }, warnings);

            Assert.Equal(HttpStatusCode.OK, (await Send(client, "POST", "api/import/save", preview)).Status);
            var samples = await Samples(client, Ts1);
            // January 05:00 Paris time is stored on TS1 at 04:00 UTC as 5.5, valid.
            Assert.Equal((5.5, 0), ((double)samples["04:00"]["value"]["value"], (int)samples["04:00"]["validityStatus"]));
            // The abc cell at 09:00 is not written.
            Assert.False(samples.ContainsKey("09:00"));
            // After the save, the January and July 04:00 values exist, so verifying the same
            // preview again finds 2 to replace.
            Assert.Contains("2 stored value(s) will be replaced.", (await Json(client, "POST", "api/import/verify", preview)).Select(w => (string)w["message"]));
        }
    }
}
