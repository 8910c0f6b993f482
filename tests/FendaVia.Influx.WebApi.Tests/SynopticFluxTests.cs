/*
 * Exercises the synoptic and flux diagram endpoints against a fresh HostFactory host in each test.
 * Most calls go through Send, which returns only the status code, so a test can assert each
 * branch. Synoptics are created, changed, copied, renamed, read by name or by parent hierarchy,
 * and deleted, and the status of each refused write is checked. Image files are written into the
 * host's data directory before the client is created, then listed and served. Flux diagrams go
 * through create, content upload, rename, copy and delete, and a second user checks the permission
 * flags on reads by parent.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.WebApi.Tests
{
    public class SynopticFluxTests
    {
        /// <summary>
        /// Parent is the id of Plant's only hierarchy in PlantBody, and later tests find Plant by
        /// it.
        /// </summary>
        private const string Parent = "aaaaaaaa-0000-0000-0000-000000000001";
        private const string Diagram = "bbbbbbbb-0000-0000-0000-000000000001";
        private const string PlantBody = "{\"name\":\"Plant\",\"description\":\"Main\",\"hierarchies\":[{\"id\":\"" + Parent + "\",\"name\":\"WWTP\",\"fullName\":\"Sewer/WWTP\"}]}";

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// A null json sends no body, which the copy and delete calls and the missing-body case
        /// need.
        /// </summary>
        private static async Task<HttpStatusCode> Send(HttpClient client, HttpMethod method, string url, string json = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = json == null ? null : Json(json) };
            return (await client.SendAsync(request)).StatusCode;
        }

        private static async Task<JArray> Names(HttpClient client) => JArray.Parse(await client.GetStringAsync("api/synoptic/all?synopticType=Client"));

        [Fact]
        public async Task SynopticIsCreatedChangedCopiedSavedUnderANewNameAndDeleted()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();

            // Plant is created, its description is changed by name, and then it is copied; the
            // copy takes the name "Plant (copy)".
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Post, "api/synoptic/definition", PlantBody));
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Put, "api/synoptic/definition/Plant", "{\"name\":\"Plant\",\"description\":\"Changed\"}"));
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Post, "api/synoptic/definition/copy?synoptic=Plant"));
            Assert.Equal(new[] { "Plant", "Plant (copy)" }, (await Names(client)).Values<string>());

            // saveDefinition renames "Plant (copy)" to "Plant 2" and stores Content as given, so
            // contents[0] matches it character for character.
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Post, "api/synoptic/saveDefinition",
                "{\"CurrentName\":\"Plant (copy)\",\"NewName\":\"Plant 2\",\"Content\":\"{\\\"name\\\":\\\"Plant 2\\\"}\"}"));
            // The contents come back in the requested order, with Plant 2 first.
            var contents = JArray.Parse(await (await client.PostAsync("api/synoptic/definitions", Json("{\"synoptics\":[\"Plant 2\",\"Plant\"]}"))).Content.ReadAsStringAsync());
            Assert.Equal("{\"name\":\"Plant 2\"}", (string)contents[0]);
            // Plant still holds the description set by the PUT.
            Assert.Equal("Changed", (string)JObject.Parse((string)contents[1])["description"]);

            // %20 encodes the space in "Plant 2", and only the original Plant is left.
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Delete, "api/synoptic/definition?synoptic=Plant%202"));
            Assert.Equal(new[] { "Plant" }, (await Names(client)).Values<string>());
        }

        [Fact]
        public async Task DefinitionWritesAnswerTheirStatusBranches()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();
            await Send(client, HttpMethod.Post, "api/synoptic/definition", PlantBody);

            // The branches, in order: a duplicate name gives 409, a blank name 400, no body 400,
            // an update without a name 400, an update of an unknown name 404, and definitions
            // without a synoptics list 400.
            Assert.Equal(HttpStatusCode.Conflict, await Send(client, HttpMethod.Post, "api/synoptic/definition", "{\"name\":\"Plant\"}"));
            Assert.Equal(HttpStatusCode.BadRequest, await Send(client, HttpMethod.Post, "api/synoptic/definition", "{\"name\":\"  \"}"));
            Assert.Equal(HttpStatusCode.BadRequest, await Send(client, HttpMethod.Post, "api/synoptic/definition"));
            Assert.Equal(HttpStatusCode.BadRequest, await Send(client, HttpMethod.Put, "api/synoptic/definition/Plant", "{\"description\":\"x\"}"));
            Assert.Equal(HttpStatusCode.NotFound, await Send(client, HttpMethod.Put, "api/synoptic/definition/Nope", "{\"name\":\"X\"}"));
            Assert.Equal(HttpStatusCode.BadRequest, await Send(client, HttpMethod.Post, "api/synoptic/definitions", "{}"));
        }

        [Fact]
        public async Task SynopticsAreFoundByTheParentTheirContentNames()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();
            await Send(client, HttpMethod.Post, "api/synoptic/definition", PlantBody);
            await Send(client, HttpMethod.Post, "api/synoptic/definition", "{\"name\":\"Other\"}");

            // Filtered by Parent, only Plant matches. Unfiltered, both come back, Other before
            // Plant, which is not the order they were created in.
            Assert.Equal(new[] { "Plant" }, JArray.Parse(await client.GetStringAsync("api/synoptic/allByParentId?parentId=" + Parent)).Values<string>());
            Assert.Equal(new[] { "Other", "Plant" }, JArray.Parse(await client.GetStringAsync("api/synoptic/allByParentId")).Values<string>());
            // A parent with no synoptic answers 204 rather than an empty list.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("api/synoptic/allByParentId?parentId=" + Guid.Empty)).StatusCode);

            // definition/{id} looks the content up by parent id. An unmatched id gives 404, unlike
            // the 204 of the list call.
            var content = JObject.Parse(await client.GetStringAsync("api/synoptic/definition/" + Parent));
            Assert.Equal("Plant", (string)content["name"]);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/synoptic/definition/" + Guid.Empty)).StatusCode);
        }

        [Fact]
        public async Task ImagesAreServedWithTheirContentTypeAndOtherNamesAreRefused()
        {
            using var host = new HostFactory();
            // The files are written under DataDirectory/Synoptics/Images before the client is
            // created.
            var images = Directory.CreateDirectory(Path.Combine(host.DataDirectory, "Synoptics", "Images")).FullName;
            File.WriteAllText(Path.Combine(images, "plant.svg"), "<svg/>");
            File.WriteAllText(Path.Combine(images, "logo.PNG"), "png");
            File.WriteAllText(Path.Combine(images, "old.gif"), "gif");
            var client = host.CreateClient();

            // The listing holds all three names in name order, including the .gif, even though
            // serving that file fails below.
            Assert.Equal(new[] { "logo.PNG", "old.gif", "plant.svg" }, JArray.Parse(await client.GetStringAsync("api/synoptic/images")).Values<string>());
            var svg = await client.GetAsync("api/synoptic/image/plant.svg");
            Assert.Equal("image/svg+xml", svg.Content.Headers.ContentType.MediaType);
            // The image is sent as an attachment with its bytes unchanged.
            Assert.Equal("attachment", svg.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("<svg/>", await svg.Content.ReadAsStringAsync());
            // The upper-case .PNG extension still maps to image/png.
            Assert.Equal("image/png", (await client.GetAsync("api/synoptic/image/logo.PNG")).Content.Headers.ContentType.MediaType);

            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/synoptic/image/old.gif")).StatusCode);
            // Both the gif and a name that escapes the folder through an encoded ../ end in 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/synoptic/image/..%2Fentities.json")).StatusCode);
        }

        [Fact]
        public async Task EntityTypeDefinitionListsTheTypeAndItsBaseTypes()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();

            // The list runs from the named type up through its base types to System.Object. An
            // unknown type name gives 500.
            var types = JArray.Parse(await client.GetStringAsync("api/synoptic/entityTypeDefinition?typeName=FendaVia.Influx.Entities.Station"));
            Assert.Equal(new[] { "FendaVia.Influx.Entities.Station", "FendaVia.Influx.InfluxEntity", "FendaVia.Em2s.EntityBase", "System.Object" }, types.Values<string>());
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/synoptic/entityTypeDefinition?typeName=Nope")).StatusCode);
        }

        [Fact]
        public async Task FluxDiagramIsCreatedRenamedGivenContentCopiedAndDeleted()
        {
            using var host = new HostFactory();
            var client = host.CreateClient();
            // A single parent, shared by the create body and the rename body.
            var parents = "[{\"id\":\"" + Parent + "\",\"name\":\"WWTP\"}]";

            // The diagram is created with a fixed id, then given SVG content and a background
            // whose document content is base64.
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Post, "api/flux-diagram",
                "{\"id\":\"" + Diagram + "\",\"name\":\"Inflow\",\"description\":\"d\",\"parents\":" + parents + "}"));
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Put, "api/flux-diagram/content",
                "{\"fluxDiagramToUpdateId\":\"" + Diagram + "\",\"diagram\":{\"content\":\"<svg/>\",\"background\":{\"left\":-5,\"top\":10,\"width\":800,\"height\":600,"
                + "\"document\":{\"fileName\":\"bg.png\",\"mimeType\":\"image/png\",\"Content\":\"aGVsbG8=\"}}}}"));
            // The rename sends a new fluxDiagram under the same id. The reads below show that the
            // content set earlier survives the rename.
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Put, "api/flux-diagram",
                "{\"fluxDiagramToUpdateId\":\"" + Diagram + "\",\"fluxDiagram\":{\"name\":\"Inflow v2\",\"parents\":" + parents + "}}"));

            var item = JObject.Parse(await client.GetStringAsync("api/flux-diagram/" + Diagram));
            Assert.Equal("Inflow v2", (string)item["name"]);
            Assert.Equal("<svg/>", (string)item["diagram"]["content"]);
            Assert.Equal(-5, (int)item["diagram"]["background"]["left"]);
            // The capital-C "Content" key comes back exactly as it was sent.
            Assert.Equal("aGVsbG8=", (string)item["diagram"]["background"]["document"]["Content"]);

            // After the original is copied and then deleted, the listing for a single-space parent
            // id holds only the copy, "Inflow v2 (copy)".
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Post, "api/flux-diagram/" + Diagram + "/copy"));
            Assert.Equal(HttpStatusCode.NoContent, await Send(client, HttpMethod.Delete, "api/flux-diagram/" + Diagram));
            var left = JArray.Parse(await client.GetStringAsync("api/flux-diagram/by-parent-id/%20"));
            Assert.Equal("Inflow v2 (copy)", (string)Assert.Single(left)["name"]);
            // Reading the deleted id answers 204, not 404.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("api/flux-diagram/" + Diagram)).StatusCode);

            // A blank name is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, await Send(client, HttpMethod.Post, "api/flux-diagram", "{\"name\":\" \"}"));
        }

        [Fact]
        public async Task FluxDiagramsAreReadByParentWithThePermissionFlags()
        {
            // bob has no roles and only the FluxDiagramManager permission.
            using var host = new HostFactory(userJson: "{\"name\":\"bob\",\"roles\":[],\"permissions\":[\"FluxDiagramManager\"]}");
            var client = host.CreateClient();
            // Inflow sits under Parent, while Elsewhere has no parent and is left out of the list
            // below.
            await Send(client, HttpMethod.Post, "api/flux-diagram", "{\"id\":\"" + Diagram + "\",\"name\":\"Inflow\",\"parents\":[{\"id\":\"" + Parent + "\"}]}");
            await Send(client, HttpMethod.Post, "api/flux-diagram", "{\"name\":\"Elsewhere\"}");

            var list = JArray.Parse(await client.GetStringAsync("api/flux-diagram/by-parent-id/" + Parent));
            Assert.Equal(Diagram, (string)Assert.Single(list)["id"]);
            Assert.True((bool)list[0]["isValid"]);

            var definition = JObject.Parse(await client.GetStringAsync("api/flux-diagram/definition/by-parent-id/" + Parent));
            Assert.Equal("Inflow", (string)definition["name"]);
            // For this user, both flags are true.
            Assert.True((bool)definition["canView"] && (bool)definition["canManage"]);

            // A parent without a diagram still tells whether one may be created.
            var none = JObject.Parse(await client.GetStringAsync("api/flux-diagram/definition/by-parent-id/" + Guid.Empty));
            Assert.Null((string)none["name"]);
            Assert.True((bool)none["canManage"]);
            // A parent id that is not a Guid gives 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("api/flux-diagram/by-parent-id/notaguid")).StatusCode);
        }
    }
}
