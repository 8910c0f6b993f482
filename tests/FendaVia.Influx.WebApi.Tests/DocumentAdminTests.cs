/*
 * Integration tests for the document endpoints and the api/data-admin operations, each run on a
 * fresh host seeded with a station and one flow series. Post expects 200 with a JSON body.
 * RunAndWait starts an operation, then posts the JSON it returned to that operation's wait
 * endpoint to get the final state. The configuration export test instead polls the file-rendering
 * status until it changes, then fetches the file.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class DocumentAdminTests
    {
        private const string Pump = "11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// Pump A flow has samples on 1 and 3 January, so a 1–2 January window holds only the 4.5
        /// sample.
        /// </summary>
        private const string Entities = "[{\"$type\":\"Station\",\"id\":\"" + Pump + "\",\"name\":\"Pump A\"},"
            + "{\"$type\":\"ScalarTimeSeries\",\"id\":\"11111111-1111-1111-1111-111111111112\",\"name\":\"Pump A flow\",\"parent\":\"" + Pump + "\","
            + "\"samples\":[{\"time\":\"2024-01-01T06:00:00Z\",\"value\":4.5,\"isValid\":true},{\"time\":\"2024-01-03T06:00:00Z\",\"value\":9,\"isValid\":true}]}]";

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        private static async Task<JToken> Post(HttpClient client, string url, string json = "")
        {
            var response = await client.PostAsync(url, Json(json));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The body must be JSON; an empty reply makes JToken.Parse throw.
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        // Starts the operation, then posts what it returned to its wait endpoint.
        private static async Task<JObject> RunAndWait(HttpClient client, string url)
        {
            var operation = await Post(client, "api/data-admin/" + url);
            // The query string is dropped to form the wait path; a url without '?' makes IndexOf
            // return -1 and Substring throw.
            var path = url.Substring(0, url.IndexOf('?'));
            return (JObject)await Post(client, "api/data-admin/" + path + "/wait", operation.ToString());
        }

        [Fact]
        public async Task DocumentsAreAttachedReadListedByFileNameAndDeleted()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();
            var id = (string)await Post(client, "api/document", "{\"ObjectId\":\"" + Pump + "\",\"FileName\":\"note.txt\",\"MimeType\":\"text/plain\",\"Content\":\"aGVsbG8=\"}");
            // A second document without content, so the list has two entries to order.
            await Post(client, "api/document", "{\"ObjectId\":\"" + Pump + "\",\"FileName\":\"a.txt\",\"MimeType\":\"text/plain\"}");

            var document = JObject.Parse(await client.GetStringAsync($"api/document?documentId={id}&objectId={Pump}"));
            Assert.Equal("aGVsbG8=", (string)document["Content"]);
            Assert.Equal("note.txt", (string)document["fileName"]);

            var all = JArray.Parse(await client.GetStringAsync("api/document/all?objectId=" + Pump));
            // The list comes back ordered by file name, and its entries carry no Content.
            Assert.Equal(new[] { "a.txt", "note.txt" }, all.Select(d => (string)d["fileName"]));
            Assert.Null(all[0]["Content"]);

            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"api/document?documentId={id}&objectId={Pump}")).StatusCode);
            Assert.Equal(new[] { "a.txt" }, JArray.Parse(await client.GetStringAsync("api/document/all?objectId=" + Pump)).Select(d => (string)d["fileName"]));
        }

        [Fact]
        public async Task DocumentsWithoutEntityOrUnderAnotherEntityAreRefused()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();
            var id = (string)await Post(client, "api/document", "{\"ObjectId\":\"" + Pump + "\",\"FileName\":\"note.txt\",\"Content\":\"aGVsbG8=\"}");
            var other = Guid.NewGuid();

            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("api/document", Json("{\"FileName\":\"x.txt\",\"Content\":\"aGVsbG8=\"}"))).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"api/document?documentId={id}&objectId={other}")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.DeleteAsync($"api/document?documentId={id}&objectId={other}")).StatusCode);
            Assert.Single(JArray.Parse(await client.GetStringAsync("api/document/all?objectId=" + Pump)));
        }

        [Fact]
        public async Task ForceRecomputeRunsInTheBackgroundAndReportsUnparsableDatesAsFailed()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();

            var done = await RunAndWait(client, "forceRecompute?start=2024-01-01T00:00:00Z&end=2024-01-02T00:00:00Z");
            Assert.Equal("Succeeded", (string)done["state"]);

            var failed = await RunAndWait(client, "forceRecompute?start=garbage&end=2024-01-02T00:00:00Z");
            Assert.Equal("Failed", (string)failed["state"]);
            // An unparsable start date does not fail the start request; the operation ends Failed,
            // with an error that contains the bad text.
            Assert.Contains("garbage", (string)failed["error"]);
        }

        [Fact]
        public async Task ForceRecomputeEventsRunsInTheBackground()
        {
            using var host = new HostFactory(Entities);
            var done = await RunAndWait(host.CreateClient(), "forceRecomputeEvents?start=2024-01-01T00:00:00Z&end=2024-01-02T00:00:00Z");
            Assert.Equal("Succeeded", (string)done["state"]);
        }

        [Fact]
        public async Task SpatialExportWritesThePeriodSamplesToTheNamedTempFile()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();

            var operation = (JObject)await Post(client, $"api/data-admin/exportSpatialData?id={Pump}&startTime=2024-01-01T00:00:00Z&endTime=2024-01-02T00:00:00Z");
            var fileName = (string)operation["fileName"];
            // The file name is built from digits and dashes, six digits, then a 32-digit hex
            // string, and ends in .nc.
            Assert.Matches(@"NetCDF_export_[\d-]+_\d{6}_[\da-f]{32}\.nc$", fileName);
            var done = (JObject)await Post(client, "api/data-admin/exportSpatialData/wait", operation.ToString());
            Assert.Equal("Succeeded", (string)done["state"]);
            Assert.Equal(fileName, (string)done["results"]);

            var export = JObject.Parse(File.ReadAllText(fileName));
            // The file is removed before the assertions, so a failing check does not leave it
            // behind in the temp folder.
            File.Delete(fileName);
            // Only the 1 January sample falls in the period; the 3 January one is outside.
            Assert.Equal(4.5, (double)Assert.Single(export["timeSeries"]![0]!["samples"]!)["value"]);

            var bad = (JObject)await Post(client, "api/data-admin/exportSpatialData?id=abc&startTime=2024-01-01T00:00:00Z&endTime=2024-01-02T00:00:00Z");
            // A non-GUID id is accepted when the export starts and shows up only as a Failed state
            // on wait.
            Assert.Equal("Failed", (string)(await Post(client, "api/data-admin/exportSpatialData/wait", bad.ToString()))["state"]);
        }

        [Fact]
        public async Task ConfigurationExportIsListedAndDownloadedThroughFileRendering()
        {
            using var host = new HostFactory(Entities);
            var client = host.CreateClient();

            var exports = JArray.Parse(await client.GetStringAsync("api/data-admin/exportConfigurations"));
            Assert.Equal(new[] { "ScalarTimeSeries", "Station" }, exports.Select(e => (string)e["name"]));

            var task = (string)(await Post(client, "api/data-admin/download-export", "{\"names\":[\"Station\"]}"))["id"];
            var status = "1";
            // Polls every 100 ms for at most 50 tries, about five seconds, while the status text
            // stays "1".
            for (var i = 0; i < 50 && status == "1"; i++)
            {
                await Task.Delay(100);
                status = await client.GetStringAsync("api/fileAsyncRendering/getStatus?id=" + task);
            }

            Assert.Equal("2", status);
            var file = await client.GetAsync("api/fileAsyncRendering/getFile?task=" + task);
            Assert.Equal("application/json", file.Content.Headers.ContentType.MediaType);
            // Only Station was asked for, so the file holds the single station entity.
            var entity = Assert.Single(JArray.Parse(await file.Content.ReadAsStringAsync()));
            Assert.Equal("Pump A", (string)entity["Name"]);

            // A request with no body is refused with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("api/data-admin/download-export", Json(""))).StatusCode);
        }
    }
}
