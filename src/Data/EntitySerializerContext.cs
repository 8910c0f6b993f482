/*
 * Serializes groups of entities to JSON strings, each entity enriched with its tags and
 * attributes. AddEntities registers groups with a query depth. SerializeAsync gathers the distinct
 * entities of all groups, fetches their tags and attributes from the extra-informations service in
 * one call each, and indexes both by entity id. Two extensions on a single EntitySerializer read
 * those indexes for each entity. The groups are serialized one after another in the order they
 * were added, giving one string per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Client;
using FendaVia.Influx.Tags;

namespace FendaVia.Influx.WebApi.Data
{
    public class EntitySerializerContext
    {
        readonly List<EntitySerializerInformation> entities;

        public EntitySerializerContext()
        {
            entities = new List<EntitySerializerInformation>();
        }

        /// <summary>
        /// Each call adds one group, even when it has no entities, and the params array is stored
        /// as it was passed.
        /// </summary>
        public void AddEntities(int queryDepth, params EntityBase[] entities)
        {
            this.entities.Add(new EntitySerializerInformation(entities, queryDepth));
        }

        public async Task<string[]> SerializeAsync(FendaVia.Em2s.IServiceProvider serviceProvider, TimeContext timeContext,
            CancellationToken cancellationToken = default)
        {
            List<string> results = new List<string>();
            var service = serviceProvider.GetService<IEntityExtraInformationsService>();

            var globalEntities = this.entities.SelectMany(entity => entity.Entities).Distinct().ToArray();

            // ToDictionary needs one entry per entity id, so a repeated id throws
            // ArgumentException.
            var entitiesTags = service.GetTags(globalEntities, timeContext)
                .ToDictionary(entityTags => entityTags.Entity.Id, (entityTagsValues) => entityTagsValues.Tags);
            // The cast requires each Attributes value to be a KeyValuePair<string, object> array
            // at runtime.
            var entitiesAttributes = service.GetAttributes(globalEntities, timeContext)
                .ToDictionary(
                    entityTags => entityTags.Entity.Id, (entityTagsValues) => (KeyValuePair<string, object>[])entityTagsValues.Attributes);

            var serializer = new EntitySerializer(serviceProvider, timeContext);

            serializer.AddEntityExtension(entity =>
            {
                // An entity that is missing from the index still gets the property, written as
                // "tags":[].
                if (!entitiesTags.TryGetValue(entity.Id, out var tags))
                {
                    tags = Array.Empty<string>();
                }

                return AddSerializedProperty("tags", tags);
            });

            serializer.AddEntityExtension(entity =>
            {
                if (!entitiesAttributes.TryGetValue(entity.Id, out var attributes))
                {
                    attributes = Array.Empty<KeyValuePair<string, object>>();
                }

                return AddSerializedProperty("attributes", StructureAttributesForSerialization(attributes));
            });
            
            foreach (var entity in this.entities)
            {
                results.Add(await serializer.SerializeAsync(entity, cancellationToken).ConfigureAwait(false));
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns a property fragment rather than a whole object: for "tags" with ["a","b"] it
        /// yields "tags":["a","b"].
        /// </summary>
        string AddSerializedProperty(string propertyName, object value)
        {
            return StringHelper.FormatInvariantCulture("\"{0}\":{1}", propertyName,
                JsonSerializer.Serialize(value, new JsonSerializerOptions {PropertyNamingPolicy = JsonNamingPolicy.CamelCase}));
        }

        /// <summary>
        /// A dictionary serializes as one JSON object keyed by attribute name instead of an array
        /// of Key/Value pairs, and a repeated key throws.
        /// </summary>
        object StructureAttributesForSerialization(KeyValuePair<string, object>[] attributes)
        {
            return attributes.ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public class EntitySerializerInformation
    {
        public EntitySerializerInformation(EntityBase[] entities, int queryDepth)
        {
            this.Entities = entities;
            this.QueryDepth = queryDepth;
        }

        public EntityBase[] Entities { get; }

        public int QueryDepth { get; }
    }
}
