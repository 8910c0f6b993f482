/*
 * Serves map data under api/geography: area geometries, hierarchy-based pushpins, colored and
 * color-scaled pushpins, and external WMS layers. Most endpoints read the injected entity store or
 * delegate to the geography service, and the controller keeps no state beyond its readonly
 * services and a shared trace source. The pushpin path runs GetHierarchyName, expands the
 * hierarchy's children recursively, filters them by the requested type names in FilterNodes, adds
 * event data in GetHierarchyNodesWithEvents, and finally hands the nodes to the pushpin service,
 * which builds pushpins and type definitions. Several endpoints cast the metadata to ModelMetadata
 * to read its types, so they need that concrete implementation.
 */
#region Namespaces
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.LocalizableEntities;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries.ConversionSeries;
using FendaVia.Em2s.Utils;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.EventStatistics;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Settings;
using FendaVia.Influx.Utils.FutureTime;
using FendaVia.Influx.WebApi.AppConfiguration;
using FendaVia.Influx.WebApi.EventsManager;
using FendaVia.Influx.WebApi.Geography.Services;
using FendaVia.Influx.WebApi.Utils;
using FendaVia.Influx.WFSService;
using Lordetro.Em2s.Application.Authorization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Client = FendaVia.Influx.Client;
#endregion Namespaces
namespace FendaVia.Influx.WebApi
{
    [Route("api/geography")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class GeographyController : ControllerBase
    {
        #region Static fields
        /// <summary>
        /// One trace source for the whole controller, used for pushpin query timings and for
        /// warnings about unknown or non-localizable element names.
        /// </summary>
        private static readonly TraceSource TraceSource = FendaVia.Influx.Consts.CreateTraceSource();
        #endregion Static fields

        #region Properties and fields
        private readonly IExecutionEntityStore entityStore;
        private readonly IEventManager eventManager;
        private readonly IGeographyService geographyService;
        private readonly IModelMetadata modelMetadata;
        private readonly IAuthorizationChecker authorizationChecker;
        private readonly IEntityPushpinService entityPushpinService;
        private readonly IUDHierarchyService udHierarchyService;
        private readonly IFutureTimeService futureTimeService;
        /// <summary>
        /// Maps a hierarchy name requested by a client to the hierarchy name to query; an empty
        /// result means there is no mapping.
        /// </summary>
        private readonly ICustomEntityHierarchyNameResolver customEntityHierarchyNameResolver;
        #endregion Properties and fields

        #region Constructor
        /// <summary>
        /// Every dependency is injected here and stored without checks.
        /// </summary>
        public GeographyController(
            IExecutionEntityStore entityStore,
            IEventManager eventManager,
            IGeographyService geographyService,
            IEntityPushpinService entityPushpinService,
            IModelMetadata modelMetadata,
            IAuthorizationChecker authorizationChecker,
            IUDHierarchyService udHierarchyService,
            IFutureTimeService futureTimeService,
            ICustomEntityHierarchyNameResolver customEntityHierarchyNameResolver)
        {
            this.entityStore = entityStore;
            this.eventManager = eventManager;
            this.geographyService = geographyService;
            this.entityPushpinService = entityPushpinService;
            this.modelMetadata = modelMetadata;
            this.authorizationChecker = authorizationChecker;
            this.udHierarchyService = udHierarchyService;
            this.futureTimeService = futureTimeService;
            this.customEntityHierarchyNameResolver = customEntityHierarchyNameResolver;
        }
        #endregion Constructor

        #region Public mthods
        /// <summary>
        /// ParentId wins over Entities: when both are given, only the parent's children are
        /// returned, and when neither is given the result is an empty array.
        /// </summary>
        [HttpPost]
        [Route("geoJson")]
        public Client.MapGeometry[] GeoJson([FromBody] GeographyQuery query)
        {
            List<IGeographicArea> entities = new List<IGeographicArea>();
            if (query.ParentId != null)
            {
                var parent = entityStore.GetEntity(query.ParentId.Value);
                // Children of a catchment collection come straight from the entity store; any
                // other parent is expanded through the default hierarchy, and only geographic
                // areas are kept.
                if (parent is ModellingCatchmentCollection)
                {
                    var entityList = entityStore.GetChildren<IGeographicArea>(parent);
                    entities.AddRange(entityList);
                }
                else
                {
                    var childrenList = udHierarchyService.GetChildrenEntitiesUsingDefaultHierarchy(query.ParentId).OfType<IGeographicArea>();
                    entities.AddRange(childrenList);
                }
            }
            else if (query.Entities != null)
            {
                foreach (var id in query.Entities)
                {
                    // Ids whose entity is not an IGeographicArea give null from the cast and are
                    // skipped without an error.
                    var localizableEntity = entityStore.GetEntity(id) as IGeographicArea;
                    if (localizableEntity != null)
                        entities.Add(localizableEntity);
                }
            }

            // Each area becomes one MapGeometry, in the order collected above.
            return entities
                .Select(e =>
                new Client.MapGeometry(e)).ToArray();
        }

        [HttpPost]
        [Route("mapPushpins")]
        public MapPushpinResult GetMapPushpins([FromBody] Client.WebDataMapLayerQuery query)
        {
            // Timing covers hierarchy loading, filtering, event extraction and pushpin building,
            // but the watch stops before the type definitions are computed in the return.
            var watch = new Stopwatch();
            watch.Start();

            string hierarchyName = GetHierarchyName(query.Hierarchy);
            var rootChildren = udHierarchyService.GetChildren(hierarchyName).ToList();
            // Expands each root child through Children recursively, so nodes below the first level
            // can also match the type filter.
            var allNodes = rootChildren.RecursiveSelect(c => c.Children);
            // Materialized as an array because it is read twice: once for event data and once for
            // the type definitions below.
            var filteredNodes = FilterNodes(query, allNodes);
            var nodesWithEvents = GetHierarchyNodesWithEvents(query.TimeContext, filteredNodes);
            var pushpins = entityPushpinService.GetMapPushpins(nodesWithEvents, query.TimeContext, query.EntityTypesWithFilter);

            watch.Stop();
            TraceSource.TraceVerbose($"Map pushpin query executed in {watch.ElapsedMilliseconds}ms");

            return new MapPushpinResult
            {
                Pushpins = pushpins.ToArray(),
                TypesDefinitions = entityPushpinService.GetTypeDefinitions(filteredNodes, pushpins, query.EntityTypesWithFilter).ToArray()
            };
        }

        /// <summary>
        /// Builds the set of type names from Elements plus each non-null Type in
        /// EntityTypesWithFilter, then keeps the nodes whose entity is an instance of one of those
        /// types. For example, Elements [Pump] with filter types [Pump, Weir] gives Pump, Pump,
        /// Weir, and these are looked up once each, as Pump and Weir.
        /// </summary>
        private HierarchyNodeView[] FilterNodes(Client.WebDataMapLayerQuery query, IEnumerable<HierarchyNodeView> allNodes)
        {
            var queryFilters = query.Elements;

            // Update filters from pushpin entity type filters
            if (query.EntityTypesWithFilter?.Any() == true)
            {
                // Append returns a new sequence, so the result is reassigned to queryFilters each
                // time and query.Elements itself is left unchanged.
                query.EntityTypesWithFilter
                    .SelectNonNull(f => f.Type)
                    .Distinct()
                    .ForEach(filter => queryFilters = queryFilters.Append(filter));
            }

            List<HierarchyNodeView> nodesToReturn = new List<HierarchyNodeView>();

            foreach (var elementName in queryFilters.Distinct())
            {
                // A name without localizable metadata yields a null CLR type and is logged and
                // skipped rather than failing the request; the cast throws if the injected
                // metadata is not a ModelMetadata.
                var entityType = geographyService.GetLocalizableEntityMetadata(elementName, ((ModelMetadata)modelMetadata).Types)?.ClrType;
                if (entityType == null)
                {
                    TraceSource.TraceWarning($"Equipment wasn't found or isn't localizable: {elementName}");
                    continue;
                }

                // Stations are excluded by exact type, so subclasses of Station still pass, while
                // IsInstanceOfType lets subclasses of the requested type match.
                var filteredEntities = allNodes.Where(
                    n =>
                    n.HasEntity() &&
                    n.GetEntity().GetType() != typeof(Station) &&
                    entityType.IsInstanceOfType(n.GetEntity()));

                nodesToReturn.AddRange(filteredEntities);
            }

            // A node matched by more than one name is listed once, as judged by the node type's
            // default equality.
            return nodesToReturn.Distinct().ToArray();
        }

        private string GetHierarchyName(string queryHierarchyName)
        {
            // Null, empty or the default hierarchy name all map to the entity hierarchy. Any other
            // name goes through the custom resolver and is used as given when the resolver returns
            // nothing.
            if (string.IsNullOrEmpty(queryHierarchyName) || queryHierarchyName == UDHierarchyDefinitions.UDDefaultHierarchy)
                return UDHierarchyDefinitions.UDEntityHierarchy;

            var hierarchyName = customEntityHierarchyNameResolver.TryGetHierarchyName(queryHierarchyName);
            if (!string.IsNullOrEmpty(hierarchyName))
                return hierarchyName;

            return queryHierarchyName;
        }

        [HttpPost]
        [Route("mapColoredPushpins")]
        public Task<MapColoredPushpinResult> GetMapColoredPushpins([FromBody] MapColoredPushpinQuery query, CancellationToken cancellationToken)
        {
            // Checks the query and its data source, time context and type names before the data
            // source is asked for results.
            query.IsNotNull(nameof(query));
            query.DataSource.IsNotNull("dataSource");
            query.TimeContext.IsNotNull("timeContext");
            query.EntitiesTypeNames.IsNotNull("entitiesTypeNames");

            var dataSource = query.DataSource;
            var modelTypes = ((ModelMetadata)modelMetadata).Types;
            // Dispatch goes through the query's own data source, which receives the whole query
            // and the model types; the task is returned without being awaited.
            return dataSource.GetDataAsync(query, this.geographyService, modelTypes, cancellationToken);
        }

        [HttpPost]
        [Route("mapColorScaledPushpins")]
        public async Task<MapColorScaledPushpinResult> GetMapColorScaledPushpins([FromBody] MapColorScaledPushpinQuery query, CancellationToken cancellationToken)
        {
            query.IsNotNull(nameof(query));
            query.TimeContext.IsNotNull("timeContext");
            query.Entities.IsNotNull("entitiesTypeNames");

            // Delegates entirely to the geography service, passing the model types and the
            // cancellation token.
            return await geographyService.GetMapColorScaledPushpinResultAsync(query, ((ModelMetadata)modelMetadata).Types, cancellationToken);
        }

        [HttpGet]
        [Route("wmslayers")]
        public ExternalWmsLayer[] GetWMSLayers()
        {
            // Returns every WMS layer in the store, ordered by Name with the default string
            // comparer, which is culture-sensitive.
            return entityStore.Entities.OfType<ExternalWmsLayer>().OrderBy(r => r.Name).ToArray();
        }

        [HttpGet]
        [Route("wmslayer/{layerId}")]
        public ExternalWmsLayer GetWMSLayer(string layerId)
        {
            // The route value arrives as text, so it is parsed into a Guid before the lookup.
            var layerGuid = WebServiceValidationHelper.ParseGuidId(layerId, nameof(layerId));
            return entityStore.GetEntity<ExternalWmsLayer>(layerGuid);
        }
        #endregion Public mthods

        #region Private methods
        private IEnumerable<HierarchyNodeWithEventData> GetHierarchyNodesWithEvents(Client.TimeContext timeContext, IEnumerable<HierarchyNodeView> nodes)
        {
            // When the future-time service reports the query time as future, nodes are wrapped
            // with no event data and the event manager is not called; otherwise statistics are
            // extracted, with the authorization checker passed along.
            if (futureTimeService.IsFutureTime(timeContext.QueryTime))
                return nodes.Select(n => new HierarchyNodeWithEventData { Node = n });

            return HierarchyNodeWithEventData.ExtractEventStatistics(eventManager, authorizationChecker, timeContext, nodes);
        }

        #endregion Private methods
    }
}
