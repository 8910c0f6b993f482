/*
 * Exercises services of the in-process host on an entities file that holds an asset with embedded
 * parts, a standalone part and a CollectionSystem template. The tests convert the asset to a tree
 * node with an added description behaviour, check the API key helpers against keys built through
 * the private encryption routine, and run mass imports of semicolon-separated CSV text. Import
 * reads the mapping, binds each column to the field Find locates for its header path, runs the
 * import, and returns the mapping, the result and the model.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.WebApi.Configuration;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static FendaVia.Influx.WebApi.Configuration.InfluxExecutionVersionManagerApiKey;

namespace FendaVia.Influx.WebApi.Tests
{
    // An entity with embedded parts, read from the entities file like any other.
    public class PublicCallsAsset : InfluxEntity, IAssetSynchronizationEntity
    {
        /// <summary>
        /// When true, the node's command becomes em2s.synchronize-entity-with-input instead of
        /// em2s.synchronize-entity.
        /// </summary>
        public bool RequiresInput { get; set; }

        public EntityReference<PublicCallsPart> Valve { get; set; }

        public EntityReference<PublicCallsPart> Gate { get; set; }

        public EntityReference<PublicCallsPart> Linked { get; set; }

        public List<EntityReference<PublicCallsPart>> Parts { get; set; }
    }

    public class PublicCallsPart : Entity
    {
    }

    public class PublicCallsTests
    {
        private const string Asset = "15000000-0000-0000-0000-000000000001", Area = "15000000-0000-0000-0000-000000000010";

        private static readonly string Entities = """
        [{"$type":"PublicCallsAsset","Id":"@01","Name":"Pump station",
          "Valve":{"Instance":{"$type":"PublicCallsPart","Id":"@02","Name":"valve"},"IsEmbedded":true},
          "Gate":{"Instance":{"$type":"PublicCallsPart","Id":"@03","Name":"gate"},"IsEmbedded":true},
          "Linked":{"Instance":"@04","IsEmbedded":false},
          "Parts":[{"Instance":{"$type":"PublicCallsPart","Id":"@05","Name":"seal"},"IsEmbedded":true}]},
         {"$type":"PublicCallsPart","Id":"@04","Name":"shared"},
         {"$type":"CollectionSystem","Id":"@10","Description":"template","Surface":1,
          "RainSetting":{"SettleTime":"00:10:00"},"SteadyFlowAreaProperties":{"Enable":false,"SteadyFlowDiagModelAdd":[{"Name":"m0"}]}}]
        """.Replace("@", "15000000-0000-0000-0000-0000000000");

        /// <summary>
        /// Added as an extra converter behaviour. Its description marks every node, children
        /// included, that passed through the behaviours.
        /// </summary>
        private sealed class NoteBehavior : IEntityNodeConverterBehavior
        {
            public void OnConvertToEntityNode(IEntityBase entity, EntityNodeBuilder builder) => builder.WithDescription("seen: " + entity.Name);
        }

        /// <summary>
        /// Looks an entity up by id in the execution entity store.
        /// </summary>
        private static T Entity<T>(System.IServiceProvider services, string id) where T : class =>
            services.GetRequiredService<IExecutionEntityStore>().GetEntity<T>(Guid.Parse(id));

        [Fact]
        public void NodeConverterBuildsTheNodeWithEmbeddedChildrenIconCommandAndBehaviours()
        {
            using var host = new HostFactory(Entities);
            using var withBehavior = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IEntityNodeConverterBehavior, NoteBehavior>()));
            // The icon class is keyed by InfluxEntity, yet the PublicCallsAsset node gets it,
            // while the PublicCallsPart children get none.
            var services = withBehavior.Services;
            ((EntitiesIconCssClassContainer)services.GetRequiredService<IEntitiesIconCssClassContainer>()).IconCssClasses[typeof(InfluxEntity)] = "icon-asset";
            var converter = services.GetRequiredService<IEntityNodeConverter>();
            var asset = Entity<PublicCallsAsset>(services, Asset);

            var node = converter.ToEntityNode(asset, false).Build();

            // With no parent, FullName and DisplayName equal the Name. Only the top node loads its
            // children on demand, and it has no owner.
            Assert.Equal((typeof(PublicCallsAsset).FullName, "Pump station", "Pump station", "Pump station", "seen: Pump station", true, "icon-asset", "em2s.synchronize-entity", (Guid?)null),
                (node.TypeName, node.Name, node.FullName, (string)node.DisplayName, node.Description, node.LoadOnDemandChildren, node.IconCssClass, node.CommandIdentifier, node.OwnerId));
            // Embedded parts only, by name, owned by the asset, loaded, converted alike (no icon: not InfluxEntity).
            Assert.Equal(new[] { "gate", "valve" }, node.Children.Select(c => c.Name));
            // Each child is owned by the asset, already loaded, and carries the behaviour's
            // description.
            Assert.All(node.Children, c => Assert.Equal((asset.Id, false, "seen: " + c.Name, null, null), (c.OwnerId.Value, c.LoadOnDemandChildren, c.Description, c.IconCssClass, c.CommandIdentifier)));

            asset.RequiresInput = true;
            Assert.Equal("em2s.synchronize-entity-with-input", converter.ToEntityNode(asset, true).Build().CommandIdentifier);
            Assert.ThrowsAny<ArgumentException>(() => converter.ToEntityNode(null, false));
        }

        private static readonly DateTime KeyTime = new DateTime(2025, 1, 15, 12, 0, 0, DateTimeKind.Utc);

        // A key as GenerateApiKey makes it, for any text.
        private static string Encrypt(string text)
        {
            var type = typeof(InfluxExecutionVersionManagerApiKey);
            // Reads the private constant Key and calls the private static EncryptString with it
            // through reflection.
            var key = type.GetField("Key", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            return (string)type.GetMethod("EncryptString", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { key, text });
        }

        [Fact]
        public void ApiKeyMadeOnThisMachineValidatesForFifteenMinutesAndOthersAreRefused()
        {
            var time = KeyTime.ToString(CultureInfo.InvariantCulture);
            var key = GenerateApiKey(KeyTime);

            // A key is the encryption of the machine name, an underscore and the invariant-culture
            // time text.
            Assert.Equal(key, Encrypt(Environment.MachineName + "_" + time));
            // A well-formed key for another machine name validates to false. A text with an extra
            // underscore throws "Invalid key", and text that is not a key throws FormatException.
            Assert.False(ValidateKey(Encrypt("OTHER-HOST_" + time), KeyTime));
            Assert.Equal("Invalid key", Assert.Throws<InvalidOperationException>(() => ValidateKey(Encrypt("a_b_" + time), KeyTime)).Message);
            Assert.Throws<FormatException>(() => ValidateKey("not a key", KeyTime));

            // Validation holds up to exactly fifteen minutes after the stamp and fails one second
            // later.
            Assert.True(ValidateKey(key, KeyTime.AddMinutes(15)));
            Assert.False(ValidateKey(key, KeyTime.AddMinutes(15).AddSeconds(1)));
            // Worked: the invariant time text drops milliseconds, so a key made at +500 ms carries
            // the same stamp as KeyTime. Checking it at 15 min 0.001 s therefore falls outside the
            // window.
            Assert.False(ValidateKey(GenerateApiKey(KeyTime.AddMilliseconds(500)), KeyTime.AddMinutes(15).AddMilliseconds(1)));
        }

        // Maps each CSV column to the field its header names (a path such as "RainSetting/SettleTime", with element
        // indexes for collections) and imports the file over the model.
        private static (MassImportMappingConfiguration Mapping, MassImportResult Result, EntityBase Model) Import(System.IServiceProvider services, string modelId, string csv)
        {
            var import = new MassImport(services.GetRequiredService<IConfigurationApplication>(), services.GetRequiredService<IModelMetadata>(),
                new MassImportCsvFileReader { Delimiter = ";" });
            var file = new MassImportFileContent(Encoding.UTF8.GetBytes(csv));
            var model = Entity<EntityBase>(services, modelId);
            // Reads the header row into indexed columns and builds the field mapping tree for the
            // model.
            var mapping = import.GetMappingConfiguration(file, model);
            foreach (var column in mapping.Columns)
            {
                // Find throws if a header names no field or more than one, so every column must
                // map.
                Find(mapping.Mapping, column.Name).MappedColumn = column;
            }

            return (mapping, import.ImportFile(file, model, mapping), model);
        }

        /// <summary>
        /// Walks the path one segment at a time, starting from the top-level mappings and then
        /// searching the children of the last match. A numeric segment selects the entry with that
        /// ArrayIndex; any other segment selects the entry with that PropertyName that is not
        /// IsArray. Single makes a missing or ambiguous segment throw.
        /// </summary>
        private static MassImportEntityFieldMapping Find(MassImportEntityFieldMapping[] mappings, string path)
        {
            MassImportEntityFieldMapping found = null;
            foreach (var name in path.Split('/'))
            {
                found = (found?.Children ?? mappings).Single(m => int.TryParse(name, out var i) ? m.ArrayIndex == i : m.PropertyName == name && !m.IsArray);
            }

            return found;
        }

        [Fact]
        public void MassImportMapsTheCsvColumnsAndCreatesOneValidatedCloneOfTheModelPerRow()
        {
            using var host = new HostFactory(Entities);

            // The second row has no name, a Surface of 7 and blank cells elsewhere.
            var (mapping, result, model) = Import(host.Services, Area, "Name;Surface;RainSetting/SettleTime;SteadyFlowAreaProperties/SteadyFlowDiagModelAdd/0/Name\nNorth;12.5;00:30:00;m9\n;7;;\n");

            Assert.Equal(new[] { (0, "Name"), (1, "Surface") }, mapping.Columns.Take(2).Select(c => (c.Index, c.Name)));
            Assert.DoesNotContain(mapping.Mapping, m => m.PropertyName is "Id" or "Parent");
            // Surface is a leaf that takes input; RainSetting, which holds child fields, does not.
            Assert.Equal((true, false), (Find(mapping.Mapping, "Surface").IsInput, Find(mapping.Mapping, "RainSetting").IsInput));
            var added = result.AddedEntities.Cast<CollectionSystem>().ToArray();
            // Worked: two clone ids plus the model's id give three distinct values, and three
            // minus one leaves 2. So the clones have fresh ids, distinct from each other and from
            // the model.
            Assert.Equal(2, added.Select(e => e.Id).Append(model.Id).Distinct().Count() - 1);
            // Blank cells keep the model's values; the row without a name fails validation; nothing is stored.
            Assert.Equal(new[] { ("North", 12.5, TimeSpan.FromMinutes(30), "m9", "template"), (null, 7d, TimeSpan.FromMinutes(10), "m0", "template") },
                added.Select(e => (e.Name, e.Surface.Value, e.RainSetting.SettleTime, e.SteadyFlowAreaProperties.SteadyFlowDiagModelAdd.Single().Name, e.Description)));
            Assert.Equal(added.Select(e => (e.Id, e.Name, typeof(CollectionSystem).FullName)), result.Entities.Select(e => (e.Id, e.Name, e.Type)));
            Assert.Equal(new[] { $"The CollectionSystem {added[1].Id} has no name." }, result.Errors);
            Assert.Single(host.Services.GetRequiredService<IExecutionEntityStore>().Entities.OfType<CollectionSystem>());
        }

        [Fact]
        public void MassImportSetsFieldsOfEmbeddedEntities()
        {
            using var host = new HostFactory(Entities);

            var clone = (PublicCallsAsset)Import(host.Services, Asset, "Valve/Name\nP2\n").Result.AddedEntities.Single();

            var asset = Entity<PublicCallsAsset>(host.Services, Asset);
            // The model's own Valve keeps its name, so the clone's embedded parts are separate
            // copies.
            Assert.Equal(("P2", "valve"), (clone.Valve.Instance.Name, asset.Valve.Instance.Name));
            // Embedded entities get new ids; a reference that is not embedded is kept.
            Assert.Equal((false, true), (clone.Valve.Instance.Id == asset.Valve.Instance.Id, clone.Linked.Instance.Id == asset.Linked.Instance.Id));
            Assert.NotEqual(asset.Parts.Single().Instance.Id, clone.Parts.Single().Instance.Id);
        }

        [Fact]
        public void MassImportParsesNumbersInTheCurrentCultureThenInvariantAndOnlyOneOrTrueAsTrue()
        {
            using var host = new HostFactory(Entities);
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as decimal separator, which the first row's 1,5 relies on.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                var added = Import(host.Services, Area, "Name;Surface;SteadyFlowAreaProperties/Enable\nA;1,5;1\nB;2.5;TRUE\nC;3;yes\n")
                    .Result.AddedEntities.Cast<CollectionSystem>().ToArray();

                Assert.Equal(new double?[] { 1.5, 2.5, 3 }, added.Select(e => e.Surface));
                // Of 1, TRUE and yes, the first two read as true and yes reads as false.
                Assert.Equal(new[] { true, true, false }, added.Select(e => e.SteadyFlowAreaProperties.Enable));
            }
            finally
            {
                // CurrentCulture belongs to the running thread, so it is restored even if an
                // assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
