/*
 * Turns an entity into a tree-node builder that carries its type name, id, names, description,
 * icon class and, for asset-synchronization entities, a synchronize command. Embedded references
 * on the entity's properties are converted recursively into child nodes. These are sorted by name,
 * owned by the parent's id and marked as fully loaded, while the returned top node loads its other
 * children on demand. After the built-in fields are set, each registered behavior receives the
 * builder in turn and may change it further.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace FendaVia.Influx.WebApi.Configuration
{
    [ExcludeFromCodeCoverage]
    public class InfluxEntityNodeConverter : IEntityNodeConverter
    {
        private readonly IModelMetadata modelMetaData;
        private readonly IEntitiesIconCssClassContainer entitiesIconCssClassContainer;
        private readonly IEnumerable<IEntityNodeConverterBehavior> entityNodeConverterBehaviors;

        public InfluxEntityNodeConverter(IModelMetadata modelMetada, IEntitiesIconCssClassContainer entitiesIconCssClassContainer, IEnumerable<IEntityNodeConverterBehavior> entityNodeConverterBehaviors)
        {
            this.modelMetaData = modelMetada;
            this.entitiesIconCssClassContainer = entitiesIconCssClassContainer;
            this.entityNodeConverterBehaviors = entityNodeConverterBehaviors;
        }

        public EntityNodeBuilder ToEntityNode(IEntityBase entity, bool isReadOnly)
        {
            ValidationHelper.IsNotNull(entity);
            // ToList forces the recursive conversion of every embedded entity to finish before
            // this node's builder exists.
            var embeddedEntityNodes = GetEmbeddedEntityNodes(entity, isReadOnly).ToList();

            var builder = EntityNode.Create()
                .WithTypeName(modelMetaData.GetTypeMetadata(entity.GetType()).DataContractFullName)
                .WithId(entity.Id)
                .WithName(entity.Name)
                .WithFullName(entity.ToString())
                .WithDisplayName(LocalizableString.FromString(entity.Name))
                .WithDescription(entity.Description)
                .WithLoadOnDemandChildren(true);

            // Children are set only when at least one embedded child exists.
            if (embeddedEntityNodes.Count > 0)
                builder.WithChildren(embeddedEntityNodes);

            var cssClass = entitiesIconCssClassContainer.GetIconCssClass(entity.GetType());
            if (!String.IsNullOrEmpty(cssClass))
                builder.WithIconCssClass(cssClass);


            if (entity is IAssetSynchronizationEntity async)
            {
                // RequiresInput selects which of the two synchronize command identifiers the node
                // carries.
                if (async.RequiresInput)
                    builder.WithCommandIdentifier("em2s.synchronize-entity-with-input");
                else
                    builder.WithCommandIdentifier("em2s.synchronize-entity");
            }

            // Behaviors run last, in enumeration order, so they see every field set above and can
            // override it.
            foreach (var behavior in entityNodeConverterBehaviors)
            {
                behavior.OnConvertToEntityNode(entity, builder);
            }

            return builder;
        }

        private IEnumerable<EntityNode> GetEmbeddedEntityNodes(IEntityBase entity, bool isReadOnly)
        {
            // Null or non-embedded references are skipped. For example, embedded children named B
            // and A become nodes A then B. Each child is built at once with
            // WithLoadOnDemandChildren(false), which replaces the true set by its recursive
            // ToEntityNode call.
            return ReflectionHelper.GetProperties(entity.GetType())
                        .Where(p => typeof(IEntityReference).IsAssignableFrom(p.PropertyType))
                        .Select(p => p.GetValue(entity))
                        .Cast<IEntityReference>()
                        .Where(i => i?.Instance != null && i.IsEmbedded)
                        .OrderBy(i => i.Instance.Name)
                        .Select(i => ToEntityNode(i.Instance, isReadOnly).WithOwnerId(entity.Id).WithLoadOnDemandChildren(false).Build());
        }
    }
}
