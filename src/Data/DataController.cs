/*
 * Serves the HTTP endpoints under api/data for reading time-series samples, hierarchy nodes,
 * elements, indicators, running tasks, model execution history, user validation rules, connectors,
 * sewer profiles and data imports. Most sample endpoints receive a posted query and hand its data
 * source a fresh InfluxDataSourceContext built over the execution entity store; the data source
 * does the real work. The other endpoints resolve entities from that store by id and then call an
 * injected service or manager. The only state shared between requests is a static trace counter
 * behind a lock. Every instance method can run on a separate request thread.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Alarms;
using FendaVia.Em2s.Connectors.Em2sWebApi;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Sewer;
using FendaVia.Influx.Statuses;
using FendaVia.Influx.Tags;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.Users;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Application.Web.API.Abstractions.TimeSeries;
using Lordetro.Em2s.Application.Web.API.Settings;
using FendaVia.Influx.WebApi.UnitsOfMeasure;
using IServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// Every action is routed relative to api/data. The Newtonsoft convention attribute makes
    /// request and response bodies go through Newtonsoft.Json rather than the default serializer.
    /// </summary>
    [Route("api/data")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// The service fields are set once in the constructor and never reassigned, so one
        /// controller instance uses the same collaborators for its whole life.
        /// </summary>
        private readonly IClientTimeZoneService clientTimeZoneService;
        private readonly IHierarchyService hierarchyService;
        private readonly IExecutionEntityStore entityStore;
        private readonly ITaskManager taskManager;
        private readonly IUnitsManager unitsManager;
        private readonly IQuantityService quantityService;
        private readonly IEventManager eventManager;
        private readonly IModelMetadata modelMetaData;
        private readonly IModelExecutionRepository modelExecutionRepository;
        private readonly IInfluxSimulationManager influxSimulationManager;
        private readonly IComputeDispatcherFactory dispatcherFactory;
        private readonly ITimeSeriesManager timeseriesManager;
        private readonly IUserDataValidationManager userDataValidationManager;
        private readonly IIndicatorManager indicatorManager;
        private readonly ISewerLongitudinalProfileService sewerLongitudinalProfileService;
        private readonly ITimeSeriesOperationsService timeSeriesOperationsService; 
        private readonly IFutureFallbackTimeSeriesService forecastTimeSeriesService;
        private readonly IEntityExtraInformationsService entityExtraInformationsService;
        private readonly IExtendedFormattedDataSampleConverter extendedFormattedDataSampleConverter;
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly IAuthorizationChecker authorizationChecker;
        private readonly IUDHierarchyService udHierarchyService;
        private readonly IFormattedDataSampleConverter dataSampleConverter;
        /// <summary>
        /// Used only by GetTaskOptions, which writes its own JSON instead of letting MVC serialize
        /// the result.
        /// </summary>
        private readonly JsonSerializerSettings serializerSettings;
        
        /// <summary>
        /// The trace source and the event counter are static, so every controller instance and
        /// every request shares them. This is why the counter is guarded by lockTrace.
        /// </summary>
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
        /// <summary>
        /// Holds the last id given out by GetTraceEventId. It stays between 0 and int.MaxValue - 1.
        /// </summary>
        private static int traceEventId = 0;
        private static readonly object lockTrace = new();

        public DataController(IInfluxContext influxContext,
                              IExecutionEntityStore entityStore,
                              IClientTimeZoneService clientTimeZoneService,
                              IHierarchyService hierarchyService,
                              IInfluxSimulationManager influxSimulationManager,
                              IUserDataValidationManager userDataValidationManager,
                              IUnitsManager unitsManager,
                              IQuantityService quantityService,
                              IEventManager eventManager,
                              IModelMetadata modelMetaData,
                              IModelExecutionRepository modelExecutionRepository,
                              IComputeDispatcherFactory dispatcherFactory,
                              ITimeSeriesManager timeseriesManager,
                              IIndicatorManager indicatorManager,
                              IApplicationSettingsService applicationSettingsService,
                              IAuthorizationChecker authorizationChecker,
                              IUDHierarchyService udHierarchyService,
                              IFormattedDataSampleConverter dataSampleConverter,
                              ISewerLongitudinalProfileService sewerLongitudinalProfileService,
                              ITimeSeriesOperationsService timeSeriesOperationsService,
                              IFutureFallbackTimeSeriesService forecastTimeSeriesService,
                              IEntityExtraInformationsService entityExtraInformationsService,
                              IExtendedFormattedDataSampleConverter extendedFormattedDataSampleConverter)
        {
            // The task manager comes from the Influx context rather than being injected directly,
            // and the context itself is not kept.
            this.taskManager = influxContext.TaskManager;
            this.unitsManager = unitsManager;
            this.quantityService = quantityService;
            this.eventManager = eventManager;
            this.modelMetaData = modelMetaData;
            this.modelExecutionRepository = modelExecutionRepository;
            this.dispatcherFactory = dispatcherFactory;
            this.timeseriesManager = timeseriesManager;
            this.entityStore = entityStore;
            this.clientTimeZoneService = clientTimeZoneService;
            this.hierarchyService = hierarchyService;
            this.influxSimulationManager = influxSimulationManager;
            this.userDataValidationManager = userDataValidationManager;
            this.indicatorManager = indicatorManager;
            this.applicationSettingsService = applicationSettingsService;
            this.authorizationChecker = authorizationChecker;
            this.udHierarchyService = udHierarchyService;
            this.sewerLongitudinalProfileService = sewerLongitudinalProfileService;
            // TypeNameHandling.Objects writes a $type property on every object, so the client
            // receives the concrete runtime type of the task options. Property names are
            // camel-cased and dates use ISO format.
            this.serializerSettings = new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.Objects,
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            this.dataSampleConverter = dataSampleConverter;
            this.timeSeriesOperationsService = timeSeriesOperationsService;
            this.forecastTimeSeriesService = forecastTimeSeriesService;
            this.entityExtraInformationsService = entityExtraInformationsService;
            this.extendedFormattedDataSampleConverter = extendedFormattedDataSampleConverter;
        }

        [HttpPost]
        [Route("entities/properties")]
        public Dictionary<string, string> GetNamedValueProperties([FromBody] WebDataQuery query)
        {
            // The posted data source is cast directly. A query whose DataSource is not an
            // EntityPropertiesDataSource fails with an InvalidCastException before any data is
            // read.
            return ((EntityPropertiesDataSource)query.DataSource).GetData(this.CreateDataSourceContext(), query);
        }

        [HttpPost]
        [Route("datasamples/sources/table")]
        public async Task<ClientTableValues> GetSourcesTableData([FromBody] TableDataSourceWebDataQuery query)
        {
            var watch = Stopwatch.StartNew();
            // The stopwatch measures only the data source call, and the elapsed time is traced at
            // verbose level.
            var data = await query.DataSource.GetDataAsync(this.CreateDataSourceContext(), query);
            watch.Stop();
            TraceSource.TraceVerbose(
                $"Sources table data samples query executed in {watch.ElapsedMilliseconds}ms");
            return data;
        }

        /// <summary>
        /// Hands out ids that correlate the Started and Executed trace lines of one instant query.
        /// The lock is needed because the counter is static and requests run concurrently. Ids run
        /// from 1 to int.MaxValue - 1. The call that finds the counter at int.MaxValue - 1 resets
        /// it to 0 and then returns 1, so the increment never overflows.
        /// </summary>
        private int GetTraceEventId()
        {
            lock (lockTrace)
            {
                if (traceEventId >= int.MaxValue - 1)
                {
                    traceEventId = 0;
                }

                traceEventId++;
                return traceEventId;
            }
        }

        [HttpPost]
        [Route("datasamples/scalar/instant/double")]
        public async Task<ClientDoubleDataSampleResult[]> GetInstantScalarDoubleDataSamplesAsync([FromBody] WebInstantDataQuery query)
        {
            // The same id appears in both trace lines of this query, so concurrent queries can be
            // told apart in the log.
            int traceId = this.GetTraceEventId();
            TraceSource.TraceVerbose($"Instant scalar data sample query {traceId} - Started");
            Stopwatch watch = new Stopwatch();
            watch.Start();
      
            List<ClientDoubleDataSampleResult> results = new List<ClientDoubleDataSampleResult>();
            // Data sources that are not ScalarDataSource are silently skipped. The others are
            // awaited one after another, so the results keep the order of query.DataSources. An
            // empty list yields an empty array.
            foreach (var timeSeriesDataSource in query.DataSources.OfType<ScalarDataSource>())
            {
                // Each data source gets its own new InfluxDataSourceContext over the same entity
                // store.
                results.Add(await timeSeriesDataSource.GetDataAsync(this.CreateDataSourceContext(), query).ConfigureAwait(false));
            }

            watch.Stop();
            TraceSource.TraceVerbose($"Instant scalar data sample query {traceId} -  Executed in {watch.ElapsedMilliseconds}ms");
            return results.ToArray();
        }

        [HttpPost]
        [Route("datasamples/scalar/Vector2D")]
        public ClientVector2DDataSampleResult[]GetVector2DDataSamples([FromBody] WebDataSamplesQuery query)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            // Vector2D sources are evaluated in parallel with PLINQ. AsOrdered keeps the output in
            // the same order as the posted data sources. Each parallel call builds its own
            // context, so no context is shared across threads.
            var results = query.DataSources.OfType<Vector2DDataSource>().AsParallel().AsOrdered().Select(ds => ds.GetData(this.CreateDataSourceContext(), query)).ToArray();
            watch.Stop();
            TraceSource.TraceVerbose($"Vector2D data samples query executed in {watch.ElapsedMilliseconds}ms");
            return results;
        }

        [HttpPost]
        [Route("datasamples/scalar/double/save/now")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult> SaveScalarDoubleDataSamplesInstantAsync([FromBody] TimeSeriesInfoWithValue timeSeriesInfoWithValue)
        {
            // Checks that the posted id is a valid Guid before it is parsed on the next lines.
            ValidationHelper.IsValidGuid(timeSeriesInfoWithValue.TimeSeriesId, nameof(timeSeriesInfoWithValue.TimeSeriesId));

            // The sample is stamped with the server's current UTC time, not with any time supplied
            // by the client.
            var time = DateTimeExtensions.TruncateMillisecond(DateTime.UtcNow);
            var idTimeSeriesResult = Guid.Parse(timeSeriesInfoWithValue.TimeSeriesId);
            // The series is resolved from the entity store by id and then wrapped in a save query
            // for the time-series operations service.
            var timeSeriesResult = entityStore.GetEntity<ScalarTimeSeries>(idTimeSeriesResult);

            var dataSample = new SaveDoubleSampleQuery()
            {
                Time = time,
                TimeSeries = timeSeriesResult,
                Value = timeSeriesInfoWithValue.Value
            };

            // Returns 200 only after the save has completed. An exception thrown by the save
            // propagates to the framework.
            await timeSeriesOperationsService.SaveSampleAsync(dataSample);
            return this.Ok();
        }


        /// <summary>
        /// Builds a paged table with one row per distinct timestamp across all scalar series and
        /// one column per series. startRow and count come from the query string, while the query
        /// itself comes from the body.
        /// </summary>
        [HttpPost]
        [Route("datasamples/scalar/double/table")]
        public async Task<PagingDoubleDataSampleResult> GetSynchronizedScalarDoubleDataSamplesAsync([FromBody] WebDataSamplesQuery query,int startRow, int count)
        {
            var watch = new Stopwatch();
            watch.Start();
            // Forces full-resolution data so that every stored timestamp can become its own table
            // row.
            query.DisableDataSimplification = true; //deactivate data simplification for the TABLE view
            var queryResults = new List<ClientDoubleDataSampleResult>();
            foreach (var timeSeriesDataSource in query.DataSources.OfType<ScalarDataSource>())
            {
                queryResults.Add(await timeSeriesDataSource.GetDataAsync(this.CreateDataSourceContext(), query).ConfigureAwait(false));
            }

            // Collects the union of all sample timestamps, without duplicates, in ascending order.
            // Example: series A has samples at t1 and t3, and series B has samples at t2 and t3.
            // The result is [t1, t2, t3].
            var times = queryResults.SelectMany(t => t.Data).GroupBy(d => d.Time).Select(g => g.Key).OrderBy(g => g).ToList();

            // There is one column per scalar data source, in the order the sources were queried.
            var columnsCount = queryResults.Count;
  
            // Every timestamp gets an array with one slot per series. A slot stays null when that
            // series has no sample at that time.
            var result = times.Select(t => (Time: t, Columns: new ClientDoubleDataSample[columnsCount])).ToDictionary(t => t.Time, t => t.Columns);

            var i = 0;
            foreach (var sampleSet in queryResults)
            {
                foreach (var sample in sampleSet.Data)
                {
                    // Column i belongs to the i-th queried series. Continuing the example, the
                    // rows become t1: [a1, null], t2: [null, b2] and t3: [a3, b3]. If one series
                    // holds two samples with the same time, the later one overwrites the earlier.
                    result[sample.Time][i] = sample;
                }

                i++;
            }

            // Pages over the rows of the time-keyed dictionary. With the three rows above,
            // startRow 1 and count 1 return only the t2 row. A startRow past the end gives an
            // empty page.
            var rows = result.Skip(startRow).Take(count).Select(g => new PagingDoubleDataSampleRow(g.Key, g.Value)).ToArray();

            watch.Stop();
            TraceSource.TraceVerbose($"Synchronized scalar data samples query executed in {watch.ElapsedMilliseconds}ms");
            // TotalElements is the count of all rows before paging, so the client can compute how
            // many pages exist.
            return new PagingDoubleDataSampleResult
            {
                TimeSeries = queryResults.Select(r => r.TimeSeriesInformation).ToArray(),
                TotalElements = result.Count,
                Rows = rows
            };
        }

        [HttpPost]
        [Route("datasamples/scalar/double/raw")]
        public ClientDoubleDataSampleResult [] GetScalarDoubleDataSamplesRawData([FromBody] WebDataSamplesQuery query)
        {
            // Runs once per legacy scalar data source, in parallel but with the output order
            // preserved. Each source's series is loaded from the entity store by its TimeSeriesId.
            return query.DataSources.OfType<ScalarTimeSeriesDataSourceLegacy>().AsParallel().AsOrdered().Select(ds =>
            {
                var timeSeries = entityStore.GetEntity<ScalarTimeSeries>(ds.TimeSeriesId);
                // IncludeRecordByStatus asks the series to attach, to each sample, the earlier
                // versions recorded under each status. The lines below need this to recover raw
                // values.
                var timeSeriesSamples = timeSeries.GetDataSamples(new IntervalTimeSeriesQuery(query.StartTime, query.EndTime) { IncludeRecordByStatus = true });
                // Samples that are still in Raw status are returned as they are.
                var rawSamples = timeSeriesSamples.Where(e => e.Status == DataSampleStatus.Raw);
                // For samples whose current status is not Raw but that kept a Raw record, the
                // recorded raw version is rebuilt as a new sample. This exposes the raw value that
                // was later changed.
                var originalSamples =timeSeriesSamples.Where(e => e.RecordByStatus.Contains(DataSampleStatus.Raw)).Select(sample =>
                {
                    var originalSampleBuilder =
                        ((IDataSample<double>)sample.RecordByStatus[DataSampleStatus.Raw]).Create();
                    return originalSampleBuilder.Build();
                });

                // Merges the untouched raw samples with the rebuilt originals into one list.
                var finalSamples = new List<DataSample<double>>(rawSamples);
                finalSamples.AddRange(originalSamples);

                // Sorting by time interleaves the two groups into one chronological sequence
                // before the values are converted with the series' quantity.
                var clientSamples = finalSamples.OrderBy(e => e.Time)
                                                   .Select(sample => new ClientDoubleDataSample(sample, timeSeries.Quantity));

                return new ClientDoubleDataSampleResult(
                    new ClientTimeSeriesInformation(timeSeries), clientSamples);
            }).ToArray();
        }

        [HttpPost]
        [Route("timeseries")]
        public TimeSeriesCollectionResultItem[] GetCollectionScalarDoubleDataSamples([FromBody] WebDataQuery query)
        {
            // The posted data source must implement ICollectionDataSource, otherwise the cast
            // throws.
            return ((ICollectionDataSource)query.DataSource).GetData(this.CreateDataSourceContext(), query);
        }

        [HttpPost]
        [Route("datasamples/namedvalues/double")]
        public async Task<ClientNamedValue[]> GetNamedValueDataSamples([FromBody] WebNamedValuesQuery query)
        {
            // Awaits the named-value data source and materialises its sequence into an array for
            // the response.
            return (await query.DataSource.GetDataAsync(CreateDataSourceContext(), query).ConfigureAwait(false)).ToArray();
        }

        [HttpPost]
        [Route("datasamples/geometries")]
        public AreaResult GetGeomeriesData([FromBody] WebAreaQuery query)
        {
            // A missing body is rejected before the data source is checked.
            WebServiceValidationHelper.IsNotNull(query, nameof(query));
            // Any data source other than AreaDataSource is refused with an
            // InvalidOperationException carrying a localized message.
            if (query.DataSource is not AreaDataSource dataSource) throw new InvalidOperationException(WepApiResources.InvalidDataSource);
            // The area source receives the extended converter and the entity store directly, not a
            // data source context.
            return dataSource.GetData(extendedFormattedDataSampleConverter, entityStore, query);
        }

        [HttpGet]
        [Route("hierarchies/{hierarchyName}")]
        public ClientHierarchyNode[] GetHierarchyNodes(string hierarchyName,
                                                       string? parent,
                                                       [FromQuery] bool primary = false)
        {
            // The hierarchy name is a mandatory route segment and must not be blank. The parent is
            // optional.
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(hierarchyName, nameof(hierarchyName));

            Guid? parentId = null;
            // Without a parent, parentId stays null, which is passed on to
            // GetChildrenUsingAccessRights. A non-empty parent must parse as a Guid, otherwise the
            // validation helper rejects it.
            if (!string.IsNullOrEmpty(parent))
            {
                parentId = WebServiceValidationHelper.ParseGuidId(parent, nameof(parent));
            }

            // Children are fetched through the access-rights variant, so the returned nodes depend
            // on the caller's rights.
            var result = hierarchyService.GetChildrenUsingAccessRights(hierarchyName, parentId);
            if (primary)
            {
                // With primary=true, only nodes in the Primary category are kept.
                result = result.Where(n => n.Node.Category == HierarchyNodeCategory.Primary).ToList();
            }

            // The second OrderBy replaces the first as the main sort key. Because LINQ ordering is
            // stable, nodes end up sorted by Order, and nodes with equal Order stay sorted by
            // Name.
            return result.AsClientHierarchyNode(hierarchyService, authorizationChecker, this.entityStore, this.indicatorManager)
                         .OrderBy(n => n.Name)
                         .OrderBy(n => n.Order)
                        .ToArray();
        }

        [HttpGet]
        [Route("available-unit/{quantityId}")]
        //Returns the units available for display.
        public ClientUnit[] GetAvailableUnits(
            Guid quantityId)
        {
            // The quantity is looked up by id in the entity store, and its display units come from
            // the units manager.
            var quantity = entityStore.GetEntity<Quantity>(quantityId);
            var units = unitsManager.GetQuantityClientUnits(quantity);
            // If the units manager returns null, the endpoint returns null rather than an empty
            // array.
            return units?.ToArray();
        }

        [HttpPost]
        [Route("node/elements")]
        public ClientElement[] GetElements([FromBody] WebDataElementQuery webDataQuery)
        {
            var watch = new Stopwatch();
            watch.Start();

            // Reads the direct children of the given entity in the urban drainage entity
            // hierarchy.
            IEnumerable<FendaVia.Em2s.Hierarchies.HierarchyNodeView> childNodes = udHierarchyService.GetChildren(
                UDHierarchyDefinitions.UDEntityHierarchy,
                webDataQuery.EntityId);

            // Event statistics are gathered for the query's time context before filtering, so each
            // kept element carries its critical, warning and informational counts.
            var elements = HierarchyNodeWithEventData.ExtractEventStatistics(eventManager, authorizationChecker, webDataQuery.TimeContext, childNodes)
                                     .Where(n =>
                                     {
                                         // A node is kept only if it has an entity, is an entity
                                         // node that is not hidden, and has time series according
                                         // to the model metadata. Every other node is dropped.
                                         if (n.Node.HasEntity())
                                         {
                                             if (n?.Node?.Node is FendaVia.Em2s.Hierarchies.EntityHierarchyNode entityHierarchyNode && !entityHierarchyNode.IsHidden())
                                             {
                                                 return entityHierarchyNode.HasTimeSeries(modelMetaData, entityStore.Entities);
                                             }
                                         }

                                         return false;
                                     })
                                     .Select(n => new ClientElement(n.Node.GetEntity())
                                     {
                                         CriticalEvents = n.CriticalEventsCount,
                                         WarningEvents = n.WarningEventsCount,
                                         InformationEvents = n.InformationalEventsCount
                                     })
                                     .ToList();

            // Navigation nodes come first and all other elements follow. Each group is sorted by
            // name on its own, so names are never compared across the two groups.
            var orderedResult = new List<ClientElement>();
            orderedResult.AddRange(elements.Where(e => e.IsNavigationNode).OrderBy(e => e.Name));
            orderedResult.AddRange(elements.Where(e => !e.IsNavigationNode).OrderBy(e => e.Name));

            watch.Stop();
            TraceSource.TraceVerbose($"Element query executed in {watch.ElapsedMilliseconds}ms");
            return orderedResult.ToArray();
        }

        [HttpPost]
        [Route("entities/instantsnapshot")]
        public async Task<FileResult> GetEntitiesWithInstantValues([FromBody] EntityInstantQuery query)
        {
            // The query, its time context and its criteria are all checked for null before the
            // query runs.
            WebServiceValidationHelper.IsNotNull(query, nameof(query));
            WebServiceValidationHelper.IsNotNull(query.TimeContext, "query.timeContext");
            WebServiceValidationHelper.IsNotNull(query.Criterias, "query.criterias");
            // The query runs against the entity store with the authorization checker and yields
            // one JSON fragment per entity.
            var jsonData = await query.ExecuteAsync(entityStore, authorizationChecker).ConfigureAwait(false);
            // The fragments are joined into a JSON array by hand, so each fragment must already be
            // valid JSON. Example: fragments {a} and {b} give [{a},{b}], and no fragments give [].
            string jsonArray = "[" + string.Join(",", jsonData) + "]";
            // The text is encoded as UTF-8 and returned as a file with the application/json
            // content type, which bypasses MVC's serializer.
            byte[] bytesData = Encoding.UTF8.GetBytes(jsonArray);
            return File(bytesData, "application/json");
        }

        [HttpPost]
        [Route("entities/instantindicator")]
        public async Task<List<InstantIndicatorResult>> GetInstantIndicatorValues([FromBody] InstantIndicatorQuery query)
        {
            WebServiceValidationHelper.IsNotNull(query, nameof(query));
            // EntityId must be a valid id, and the list of indicator names must not be null.
            WebServiceValidationHelper.IsValidId(query.EntityId, "query.EntityId");
            WebServiceValidationHelper.IsNotNull(query.IndicatorNames, "query.IndicatorNames");

            var result = new List<InstantIndicatorResult>();
            // The entity is loaded once. Each indicator is then resolved for the entity's runtime
            // type, so the same name can map to different indicators on different entity types.
            var entity = entityStore.GetEntity(query.EntityId);

            foreach (var indicatorName in query.IndicatorNames)
            {
                var instantIndicator = indicatorManager.GetInstantIndicator(entity.GetType(), indicatorName);
                // The query's start and end times go through TruncateMillisecond before the
                // indicator computes over that interval.
                var context = new IndicatorComputeContext(
                                    entityStore,
                                    instantIndicator,
                                    query.StartTime.TruncateMillisecond(),
                                    query.EndTime.TruncateMillisecond());

                // Only the first named value returned by the indicator is used. Any further values
                // are ignored.
                var nativeNamedValue = (await instantIndicator.GetDataAsync(entity, context)).FirstOrDefault();

                // An indicator that returns no value is left out of the result, so the list can be
                // shorter than IndicatorNames. The value that is added is always marked Valid.
                if (nativeNamedValue is not null)
                {
                    var clientNamedValue = new ClientDoubleNamedValue(nativeNamedValue, instantIndicator.Quantity, DataSampleValidityStatus.Valid);
                    var indicatorResult = new InstantIndicatorResult(indicatorName, instantIndicator.LocalizableTitle, clientNamedValue);
                    result.Add(indicatorResult);
                }
            }

            return result;
        }

        [HttpGet]
        [Route("task")]
        public TaskInformation[] Task()
        {
            // Returns the task manager's task list as it is.
            return taskManager.GetTasks();
        }

        [HttpGet]
        [Route("task/options/{id}")]
        public ActionResult<TaskServiceExecutionOptions> GetTaskOptions(string id)
        {
            // The id must be a Guid. The options are then serialized with the controller's own
            // settings, so the $type names reach the client.
            var guid = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            var options = taskManager.GetTaskExecutionOptions(guid);
            return Content(JsonConvert.SerializeObject(options, this.serializerSettings), "application/json; charset=utf-8");
        }

        [HttpPost]
        [Route("task/start/{id}")]
        public ActionResult StartTask(string id, [FromBody] TaskServiceExecutionOptions options)
        {
            // The id must parse as a Guid and the options must be present before the task manager
            // starts a new task.
            var guid = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            WebServiceValidationHelper.IsNotNull(options, nameof(options));
            taskManager.StartNewTask(guid, options);
            return Ok();
        }

        [HttpGet]
        [Route("task/stop/{id}")]
        public ActionResult StopTask(string id)
        {
            // Unlike the start and options endpoints, this id is a running task's integer id. A
            // non-numeric value makes int.Parse throw a FormatException.
            var idtask = int.Parse(id);
            taskManager.CancelTask(idtask);
            return Ok();
        }

        [HttpGet]
        [Route("models")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<IEnumerable<ModelExecutionInformation>> Models(string startTime, string endTime)
        {
            // Both bounds are parsed, converted to UTC and rounded to seconds before the history
            // is queried.
            var dtStart = WebServiceValidationHelper.ParseDateTime(startTime, nameof(startTime));
            var dtEnd = WebServiceValidationHelper.ParseDateTime(endTime, nameof(endTime));

            // This history loads neither all simulations nor only the models visible to the user,
            // unlike FilteredExecutionModels.
            var modelExecutions = this.modelExecutionRepository.GetModelExecutionHistory(
                new ModelExecutionHistoryCriteria()
                {
                    StartTime = DateTimeHelper.RoundToSeconds(dtStart.ToUniversalTime()),
                    EndTime = DateTimeHelper.RoundToSeconds(dtEnd.ToUniversalTime()),
                    LoadAllSimulations = false,
                    DisplayOnlyModelsVisibleToUser = false
                });

            // A null history becomes 404. An empty history is returned as an empty 200 response.
            if (modelExecutions == null)
            {
                return NotFound();
            }

            // Messages and errors are blanked in the list response. GetDetails serves them for a
            // single execution.
            foreach (var item in modelExecutions)
            {
                item.Messages = string.Empty;
                item.Errors = string.Empty;
            }

            return modelExecutions;
        }
       
        [HttpGet]
        [Route("filtered-execution-models-datatable")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<DataTable> FilteredExecutionModelsDataTable()
        {
            // The Scenario column is shown only when more than one simulation of a type other than
            // Base exists. Example: Base plus one other simulation gives a count of 1, so the
            // column is hidden.
            var visibleSimulations = this.influxSimulationManager.GetSimulations().Count(x => x.SimulationType != InfluxSimulationType.Base) > 1;
            var globalDataTable = new DataTable();

            // Each column's field name must match a property of ClientFilteredExecutionModel. The
            // icon column reads IconClass and IconColor and exports StatusForExport.
            var iconId = new DatatableIconColumn()
                .WithIconFields("IconClass", "IconColor")
                .WithType(DatatableColumnType.Icon)
                .WithField("StatusForExport")
                .WithHeaderName(WepApiResourcesUI.Status);

            var id_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("Id")
                .WithHeaderName(WepApiResourcesUI.ID);

            var model_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("ModelName")
                .WithHeaderName(WepApiResourcesUI.Model);

            var name_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("Name")
                .WithHeaderName(WepApiResourcesUI.Name);

            var scenario_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("Scenario")
                .WithHeaderName(WepApiResourcesUI.Scenario);

            var forecastTime_ModelExecution = new DatatableDateColumn()
                .WithDateFormat(DatatableDateFormat.Long)
                .WithType(DatatableColumnType.Date)
                .WithField("ForecastTime")
                .WithHeaderName(WepApiResourcesUI.ForecastTime);

            var hindcast_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("Hindcast")
                .WithHeaderName(WepApiResourcesUI.Hindcast);

            var forecast_ModelExecution = new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField("Forecast")
                .WithHeaderName(WepApiResourcesUI.Forecast);

            var systemStartTime_ModelExecution = new DatatableDateColumn()
                .WithDateFormat(DatatableDateFormat.Long)
                .WithType(DatatableColumnType.Date)
                .WithField("SystemStartTime")
                .WithHeaderName(WepApiResourcesUI.Start);

            var systemEndTime_ModelExecution = new DatatableDateColumn()
                .WithDateFormat(DatatableDateFormat.Long)
                .WithType(DatatableColumnType.Date)
                .WithField("SystemEndTime")
                .WithHeaderName(WepApiResourcesUI.End);

            // Columns are added in display order. Scenario goes in right after Name when it is
            // shown.
            globalDataTable.Columns.Add(iconId);
            globalDataTable.Columns.Add(id_ModelExecution);
            globalDataTable.Columns.Add(model_ModelExecution);
            globalDataTable.Columns.Add(name_ModelExecution);

            if (visibleSimulations)
            {
                globalDataTable.Columns.Add(scenario_ModelExecution);
            }

            globalDataTable.Columns.Add(forecastTime_ModelExecution);
            globalDataTable.Columns.Add(hindcast_ModelExecution);
            globalDataTable.Columns.Add(forecast_ModelExecution);
            globalDataTable.Columns.Add(systemStartTime_ModelExecution);
            globalDataTable.Columns.Add(systemEndTime_ModelExecution);

            return Ok(globalDataTable);
        }

        [HttpGet]
        [Route("filtered-execution-models")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<IEnumerable<ClientFilteredExecutionModel>> FilteredExecutionModels(string startTime, string endTime)
        {
            var dtStart = WebServiceValidationHelper.ParseDateTime(startTime, nameof(startTime));
            var dtEnd = WebServiceValidationHelper.ParseDateTime(endTime, nameof(endTime));
            // This history includes all simulations and only the models visible to the current
            // user.
            var modelExecutions = this.modelExecutionRepository.GetModelExecutionHistory(
                new ModelExecutionHistoryCriteria()
                {
                    StartTime = DateTimeHelper.RoundToSeconds(dtStart.ToUniversalTime()),
                    EndTime = DateTimeHelper.RoundToSeconds(dtEnd.ToUniversalTime()),
                    LoadAllSimulations = true,
                    DisplayOnlyModelsVisibleToUser = true
                });
            // Unlike Models, a null history is not checked here before Select is called on it.
            return modelExecutions.Select(executionModel =>
            {
                // Only failed executions get a status text, a red colour and a warning icon class.
                // All other executions get empty strings in these three fields.
                bool executionIsInError = executionModel.IsInError();

                return new ClientFilteredExecutionModel()
                {
                    Forecast = executionModel.Forecast,
                    ForecastTime = executionModel.ForecastTime,
                    Name = executionModel.Name,
                    Hindcast = executionModel.Hindcast,
                    Id = executionModel.Id,
                    ModelId = executionModel.ModelId,
                    ModelName = executionModel.ModelName,
                    Scenario = executionModel.Scenario,
                    SystemEndTime = executionModel.SystemEndTime,
                    SystemStartTime = executionModel.SystemStartTime,
                    StatusForExport = executionIsInError ? FendaVia.Influx.Execution.ModelsExecution.ModelsExecutionResources.Error : string.Empty,
                    IconColor = executionIsInError ? "red" : string.Empty,
                    IconClass = executionIsInError ? "fa fa-exclamation-triangle" : string.Empty,
                };
            }).ToArray();
        }

        [HttpGet]
        [Route("models/details")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<ModelExecutionDetails> GetDetails(long id)
        {
            // Returns details only for an execution that exists and uses file storage. An unknown
            // id or an execution without file storage gives 404.
            var modelExecution = modelExecutionRepository.GetModelExecutionFromId(id);

            if (modelExecution?.UseFileStorage == true)
            {
                double? size = null;
                // When the run directory is missing, the size stays null but the messages and
                // errors are still returned.
                if (Directory.Exists(modelExecution.RunDirectory))
                {
                    var directoryInfo = new DirectoryInfo(modelExecution.RunDirectory);

                    // Adds up the byte length of every file under the run directory, including
                    // subdirectories.
                    var value = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
                    // Converts bytes to megabytes, rounded to two decimals. Example: 5,767,168
                    // bytes divided by 1,048,576 gives 5.5.
                    size = Math.Round(value / (1024f * 1024f), 2);
                }

                return new ModelExecutionDetails(modelExecution.Id, modelExecution.Messages, modelExecution.Errors, size);
            }

            return NotFound();
        }

        /// <summary>
        /// Downloads zip for specified id
        /// </summary>
        /// <param name="idModel">The Id of the Model Execution for which we want to create a zip.</param>
        [ExcludeFromCodeCoverage]
        [HttpGet("models/downloadzip")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetDownloadZipForSpecifiedModel([BindRequired] long idModel)
        {
            // An unknown id gives 404 before anything is written to the response.
            var modelExecution = modelExecutionRepository.GetModelExecutionFromId(idModel);
            if (modelExecution != null)
            {
                // The headers must be set before the archive starts writing to the body. The
                // download is named after the requested id.
                Response.ContentType = "application/octet-stream";
                Response.Headers.Add("Content-Disposition", $"attachment; filename=\"{idModel}.zip\"");

                var pathModel = modelExecution.RunDirectory;
                // If the last segment of the run directory is not an integer, its parent is zipped
                // instead. Example: /runs/42 zips /runs/42, while /runs/42/output zips /runs/42.
                if (!int.TryParse(new DirectoryInfo(modelExecution.RunDirectory).Name, out int idModelResult))
                {
                    pathModel = Directory.GetParent(modelExecution.RunDirectory).ToString();
                }

                // Directories and files are listed up front over the whole tree, and entries use
                // paths relative to the zipped root.
                var directories = Directory.GetDirectories(pathModel, "*", SearchOption.AllDirectories);
                var files = Directory.GetFiles(pathModel, "*", SearchOption.AllDirectories);

                // The archive is written straight into the response body stream, so the zip is
                // never built in memory or on disk. Disposing the archive writes the zip's central
                // directory.
                await using (var archive = new ZipArchive(Response.BodyWriter.AsStream(), ZipArchiveMode.Create))
                {
                    foreach (var directory in directories)
                    {
                        var relativePath = Path.GetRelativePath(pathModel, directory);
                        // Each directory gets its own entry ending with a separator, so empty
                        // directories are kept in the archive.
                        archive.CreateEntry(relativePath + Path.DirectorySeparatorChar);
                    }

                    foreach (var file in files)
                    {
                        var relativePath = Path.GetRelativePath(pathModel, file);
                        var entry = archive.CreateEntry(relativePath);
                        // Each entry stream and file stream is disposed at the end of its
                        // iteration, so only one file is open at a time.
                        await using var stream = await entry.OpenAsync();
                        using var fileStream = System.IO.File.OpenRead(file);
                        await fileStream.CopyToAsync(stream);
                    }
                }
                // The body has already been written, so an empty result stops MVC from writing
                // anything more.
                return new EmptyResult();
            }

            return NotFound("Cannot found zip for the specified model.");

        }

        [HttpGet]
        [Route("dataforms")]
        public DataEditFormInfo[] DataForms()
        {
            // Lists every data edit form entity in the store.
            return entityStore.Entities
                                   .OfType<DataEditForm>()
                                   .Select(f => new DataEditFormInfo(f))
                                   .ToArray();
        }

        [HttpGet]
        [Route("dataforms/{id}")]
        public DataEditFormInfo GetSpecificDataEdition(string id)
        {
            var idForm = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            // The id must be a Guid, and the form is loaded by that id from the entity store.
            return new DataEditFormInfo(entityStore.GetEntity<DataEditForm>(idForm));
        }

        [HttpPost]
        [Route("edition/validationRule")]
        public void AddOrUpdateScalarUserInvalidation([FromBody] ClientUserDataValidationRule rule)
        {
            // The posted rule is passed as it is to the validation manager, which decides whether
            // to add it or update it.
            userDataValidationManager.AddOrUpdateScalarUserInvalidation( rule) ;
        }

        [HttpDelete]
        [Route("edition/validationRule")]
        public void RemoveUserValidationRule(string id)
        {
            // The id is parsed with Guid.Parse, so a malformed id throws a FormatException. The
            // manager receives an array holding that single id.
            var ruleIds = new Guid[] { Guid.Parse(id) };
            userDataValidationManager.RemoveScalarUserInvalidation(ruleIds);
        }

        [HttpGet]
        [Route("edition/validationRule")]
        public ClientUserDataValidationRule[] GetUserDataValidationRules()
        {
            return userDataValidationManager.GetRules();
        }

        [HttpGet]
        [Route("hasForcingValues")]
        public bool HasForcingValues()
        {
            // Reports true when at least one user validation rule exists.
            var rules = userDataValidationManager.GetRules();
            return rules.Length > 0;
        }

        [HttpGet]
        [Route("getConnectors")]
        public SystemViewConnector[] GetConnectors()
        {
            // Data connectors of the Em2s web API type are collected as their own sequence.
            var em2sWebApiConnectors = this.entityStore.Entities
                                               .OfType<Em2sWebApiDataConnector>()
                                               .Select(e => new SystemViewConnector(e));

            // IInfluxConnector entities and the Em2s web API connectors are combined into one list
            // sorted by name.
            var connectors = this.entityStore.Entities
                                       .OfType<IInfluxConnector>()
                                       .Select(e => new SystemViewConnector(e))
                                       .Concat(em2sWebApiConnectors)
                                       .OrderBy(e => e.Name);

            return connectors.ToArray();
        }

        [HttpGet]
        [Route("getConnector/id={id}")]
        public SystemViewConnectorSource[] GetConnector(string id)
        {
            var idConnector = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            // The connector id must be a Guid, and its sources are built from the entity store.
            var sources = SystemViewConnectorsSourcesBuilder.BuildSources(entityStore, idConnector);

            return sources.ToArray();
        }

        [HttpGet]
        [Route("sewer")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<SewerProfile> Sewer(string id, string time)
        {
            // Both query parameters are validated first, so malformed input is rejected before any
            // lookup.
            Guid idDecode = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            DateTime date = WebServiceValidationHelper.ParseDateTime(time, nameof(time));

            // SingleOrDefault throws if more than one sewer has the same id. No match gives 404
            // with the id in the message.
            var sewer = this.entityStore.Entities.OfType<FendaVia.Influx.Entities.Sewer>().SingleOrDefault(e => e.Id == idDecode);

            if (sewer == null)
            {
                return NotFound(WepApiResources.EntityNotFound.FormatInvariantCulture(id));    
            }

            // The longitudinal profile is computed for the requested date.
            var result = this.sewerLongitudinalProfileService.GetSewerProfile(sewer, date);

            return Ok(result);
        }

        [HttpPost]
        [Route("datasamples-import")]
        public DataSamplesImportResponse DataSamplesImport([FromBody] DataSamplesImportQuery query)
        {
            try
            {
                // An empty series id is refused.
                if (query.TimeSeriesId == Guid.Empty)
                {
                    throw new InvalidOperationException("The series must be defined");
                }

                // The entity must be a double-valued time series. Any other entity, or an unknown
                // id, is refused.
                var timeSeries = this.entityStore.GetEntity(query.TimeSeriesId) as TimeSeriesBase<double>;

                if (timeSeries == null)
                {
                    var errorMessage = "TimeSeriesId must be the id of a ScalarTimeSeries";
                    Trace.TraceError(errorMessage);
                    throw new Exception(errorMessage);
                }

                DataSample<double>[] dataSamples = Array.Empty<DataSample<double>>();

                Unit importUnit = null;
                // The samples are converted only when the series has a quantity, a unit id was
                // sent, that unit exists, and it differs from the quantity's unit. In every other
                // case the values are stored as sent.
                if (timeSeries.Quantity != null)
                {                    
                    if (query.UnitId != null)
                    {
                        var unit = entityStore.GetEntity<Unit>(query.UnitId.Value);
                        if ((unit != null) && (timeSeries.Quantity.Unit != unit))
                        {
                            importUnit = unit;
                        }
                    }
                }

                if (importUnit != null)
                {
                    // Each value is converted from the import unit into the series' own unit.
                    // Samples are created as raw with unknown quality.
                    dataSamples = query.DataSamples.Select(d => Influx.TimeSeries.InfluxDataSampleHelper.CreateRaw(d.Time,importUnit.ConvertTo(d.Value, timeSeries.Quantity.Unit), true, DataSampleQuality.Unknown)).ToArray();
                }
                else
                {
                    dataSamples = query.DataSamples.Select(d => Influx.TimeSeries.InfluxDataSampleHelper.CreateRaw(d.Time, d.Value, true, DataSampleQuality.Unknown)).ToArray();
                }
                
                // The samples are saved first, and only then are they optionally passed to
                // computation.
                timeSeries.SaveDataSamples(dataSamples);

                if(query.IsComputationToBeDone)
                {
                    // The dispatcher is disposed at the end of the block. Flush is called inside
                    // the block so the appended computation is sent before disposal.
                    using (var dispatcher = dispatcherFactory.Create("Import data sample"))
                    {
                        dispatcher.AppendObservedCompute(dataSamples, timeSeries);

                        dispatcher.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is logged, then rethrown as a plain Exception that carries only
                // the original message.
                Trace.TraceError(e.Message);
                throw new Exception(e.Message);
            }

            // Reached only when saving, and computation if requested, finished without an
            // exception.
            return new DataSamplesImportResponse
            {
                ImportResultMessage = WepApiResourcesUI.DataSamplesImportSuccess
            };
        }

        /// <summary>
        /// Every call creates a new context bound to the same entity store. This is what lets the
        /// parallel data source calls above each use their own context.
        /// </summary>
        private IInfluxDataSourceContext CreateDataSourceContext()
        {
            return new InfluxDataSourceContext(entityStore);
        }
    }
}
