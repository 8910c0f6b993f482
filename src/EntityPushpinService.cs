/*
 * Turns hierarchy nodes into map pushpins and reports type metadata for the pushpin types on a
 * map. GetMapPushpins fetches tags for all node entities in one call, then builds a pushpin for
 * each located Influx entity, sets its status from event counts, and attaches a filter property
 * value when a matching filter exists. Pushpin creation and type listing both pass runtime types
 * through the replacement table, so rain gauge variants appear as RainGauge and the two methods
 * agree on type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hierarchy;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Client;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hierarchies.ViewService;
using FendaVia.Influx.Metrology.Models;
using FendaVia.Influx.Tags;
using FendaVia.Influx.WebApi.Geography.Services;
using FendaVia.Influx.WebApi.Messages;
using FendaVia.Influx.WebApi.ViewLogging;
using FendaVia.Influx.WebApi.Geography;

namespace FendaVia.Influx.WebApi
{
    public class EntityPushpinService: IEntityPushpinService
    {
        private readonly IGeographyService geographyService;
        private readonly IEntityExtraInformationsService entityExtraInformationsService;
        private readonly ILogger<EntityPushpinService> logger ;
        /// <summary>
        /// Maps a concrete runtime type to the type name shown to clients. It is filled in the
        /// constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<Type, Type> typeReplacementDefinitions = new Dictionary<Type, Type>();

        public EntityPushpinService(IGeographyService geographyService, IEntityExtraInformationsService entityExtraInformationsService, ILogger<EntityPushpinService> logger)
        {
            this.geographyService = geographyService;
            this.entityExtraInformationsService = entityExtraInformationsService;
            this.logger = logger;

            // Implements specific type in replacement entity because interface cannot be registered
            typeReplacementDefinitions.Add(typeof(RainGaugeWithIndex), typeof(RainGauge));
            typeReplacementDefinitions.Add(typeof(RainGaugeWithoutIndex), typeof(RainGauge));
        }

        public IEnumerable<MapPushpin> GetMapPushpins(IEnumerable<HierarchyNodeWithEventData> nodes,
            TimeContext timeContext, EntityTypesWithFilter[] filters)
        {
            var pushpins = new List<MapPushpin>();
            // Tags for every node entity are requested in one call rather than once per node. The
            // nodes sequence is enumerated twice, here and in the loop below.
            var entities = nodes.SelectNonNull(node => node.Node.GetEntity()).ToArray();
            var tagsResult = entityExtraInformationsService.GetTags(entities, timeContext);
            foreach (var node in nodes)
            {
                var pushpin = GetPushpinFromNode(node, filters);
                if (pushpin != null)
                {
                    // Tags are matched by entity id. A pushpin with no tag entry gets an empty
                    // array rather than null.
                    var tags = tagsResult.FirstOrDefault(entityTag => entityTag.Entity.Id == pushpin.EntityId);
                    pushpin.Tags = tags?.Tags ?? Array.Empty<string>();

                    pushpins.Add(pushpin);
                }
            }

            return pushpins;
        }

        public IEnumerable<MapPushpinEntityType> GetTypeDefinitions(IEnumerable<HierarchyNodeView> hierarchyNodes,
            IEnumerable<MapPushpin> pushpins, EntityTypesWithFilter[] filters)
        {
            // Types are substituted before Distinct, so RainGaugeWithIndex and
            // RainGaugeWithoutIndex collapse into one RainGauge entry. A type is kept only if some
            // pushpin carries that name.
            var distinctEntitiesType = hierarchyNodes
                .Select(n => n.GetEntity().GetType())
                .Select(SubstituteTypeIfInReplacementDefinitions)
                .Distinct()
                .Where(x => pushpins.Any(p => p.EntityInfo.Type.Equals(x.Name)));

            return geographyService.GetTypeMetadatas(distinctEntitiesType, filters);
        }

        private MapPushpin GetPushpinFromNode(HierarchyNodeWithEventData node, EntityTypesWithFilter[] filters)
        {
            MapPushpin result = null;
            // Returns null when the node has no entity, the entity has no location, or the entity
            // is not an InfluxEntity. The caller skips null results.
            if (!node.Node.HasEntity())
            {
                return result;
            }

            EntityBase entity = node.Node.GetEntity();

            if (!(entity is ILocalizableEntity localizableEntity
                  && localizableEntity.Location != null
                  && entity is InfluxEntity))
            {
                return result;
            }

            var influxEntity = (InfluxEntity)entity;
            result = new MapPushpin(influxEntity) {MapPushpinStatus = this.GetMapPushpinStatusFromHierarchyNode(node)};
            var entityType = entity.GetType();
            result.EntityInfo.Type = SubstituteTypeIfInReplacementDefinitions(entityType).Name;
            // The filter is matched on the substituted name, the type the type definitions offer
            // filters for.
            var filter = filters.FirstOrDefault(filter => filter.Type == result.EntityInfo.Type);
            var filterPropertyValue = filter?.GetValue(influxEntity);
            // A missing filter and a missing value both end up here: a warning is logged and the
            // pushpin is still returned, but without FilterPropertyValue.
            if (filterPropertyValue == null)
            {
                logger.LogWarning("Property " + filter?.Filter?.PropertyName + " not found on type " + entityType.Name);
                return result;
            }

            result.FilterPropertyValue = new MapPushpinPropertyValue()
            {
                PropertyName = filter.Filter.PropertyName,
                Value = filterPropertyValue
            };
            return result;
        }

        private MapPushpinStatus GetMapPushpinStatusFromHierarchyNode(HierarchyNodeWithEventData node)
        {
            // Critical takes precedence over warning. Counts of 1 critical and 5 warnings give
            // EventCritical, 0 and 2 give EventWarning, and 0 and 0 give EventOk.
            if (node.CriticalEventsCount > 0)
            {
                return MapPushpinStatus.EventCritical;
            }

            if (node.WarningEventsCount > 0)
            {
                return MapPushpinStatus.EventWarning;
            }

            return MapPushpinStatus.EventOk;
        }

        private Type SubstituteTypeIfInReplacementDefinitions(Type type)
        {
            // Types not in the table are returned unchanged.
            if (typeReplacementDefinitions.ContainsKey(type))
            {
                return typeReplacementDefinitions[type];
            }

            return type;
        }
    }
}
