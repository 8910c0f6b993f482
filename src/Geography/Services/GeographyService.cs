/*
 * Builds the data behind map pushpin layers. It picks hierarchy nodes whose entities belong to the
 * requested localizable types, reads a named scalar time series for each entity that has a
 * location, and turns each reading into a formatted value on a pin. It also attaches type
 * metadata, optional property filters and, for one layer kind, a color legend. The colored-pushpin
 * path validates the query, aggregates samples over the start–end window, applies scale and
 * offset, and returns every pin it built. The color-scaled path reads one sample per entity at the
 * end time, colors pins by threshold conditions and drops pins that have no value. Both public
 * pushpin methods share GetAssignableNodes and GetTypeMetadatas and keep nothing between calls
 * except the injected services.
 */
using Influx.AspNetCore.Localization;
using Influx.AspNetCore.UnitSupport;
using FendaVia.Em2s;
using FendaVia.Em2s.Alarms;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Security;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TimeSeries;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.Tags;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.WebApi.Shared.Helper;
using Lordetro.Application.Web.Api.Exceptions;
using System.Collections.ObjectModel;
using TypeExtensions = FendaVia.Em2s.TypeExtensions;
using FendaVia.Em2s.Hierarchies;

namespace FendaVia.Influx.WebApi.Geography.Services;

public class GeographyService : IGeographyService
{
    private readonly IHierarchyService hierarchyService;
    private readonly IExecutionEntityStore entityStore;
    private readonly IFormattedDataSampleConverter extendedDataSampleConverter;
    private readonly IFutureFallbackTimeSeriesService futureFallbackTimeSeriesService;
    private readonly IEntityExtraInformationsService entityExtraInformationsService;
    private readonly IModelMetadata modelMetadata;
    private readonly ILogger<GeographyService> logger;

    /// <summary>
    /// Matched with Contains in GetLocalizableEntityMetadata to choose a type from this namespace
    /// when several localizable types share a simple name.
    /// </summary>
    private readonly string influxCoreNamespace = "FendaVia.Influx.Core";
    /// <summary>
    /// Types whose full name starts with this prefix are left out of every lookup of localizable
    /// entity types, so only model types outside it can become pushpins.
    /// </summary>
    private readonly string em2sNamespace = "FendaVia.Em2s";

    /// <summary>
    /// Pairs the pins of one query with the first non-null quantity found among their time series;
    /// GetColorLegendScale uses that quantity to convert the legend extrema to display units.
    /// </summary>
    private sealed record MapColoredPushpinsWithQuantity
    {
        public IEnumerable<MapColoredPushpin> Pushpins { get; init; }
        public Quantity? Quantity { get; init; }
    }

    public GeographyService(
        IHierarchyService hierarchyService,
        IExecutionEntityStore entityStore,
        IFormattedDataSampleConverter extendedFormattedDataSampleConverter,
        IFutureFallbackTimeSeriesService futureFallbackTimeSeriesService,
        IEntityExtraInformationsService entityExtraInformationsService,
        IModelMetadata modelMetadata, 
        ILogger<GeographyService> logger)
    {
        this.hierarchyService = hierarchyService;
        this.entityStore = entityStore;
        this.extendedDataSampleConverter = extendedFormattedDataSampleConverter;
        this.futureFallbackTimeSeriesService = futureFallbackTimeSeriesService;
        this.entityExtraInformationsService = entityExtraInformationsService;
        this.modelMetadata = modelMetadata;
        this.logger = logger;
    }

    /// <summary>
    /// Builds one descriptor per given CLR type. Types holds the inheritance chain from the type
    /// itself up to Object, so a type B deriving directly from A gives [B, A, Object], which lets a
    /// client match pins against base type names as well.
    /// </summary>
    public MapPushpinEntityType[] GetTypeMetadatas(IEnumerable<Type> entityTypes, EntityTypesWithFilter[] filters)
    {
        var result = new List<MapPushpinEntityType>();
        foreach (Type entityType in entityTypes)
        {
            var types = new List<string>();
            Type currentEntityType = entityType;
            // The loop ends when BaseType returns null, which happens right after Object has been
            // added.
            while (currentEntityType != null)
            {
                types.Add(currentEntityType.Name);
                currentEntityType = currentEntityType.BaseType!;
            }

            string displayName = entityType.Name;
            // Only an attribute declared on the type itself counts, because inherit is false; a
            // missing or blank localizable name falls back to the CLR type name.
            var displayNameAttribute = entityType.GetCustomAttribute<LocalizableDisplayNameAttribute>(false);
            if (displayNameAttribute != null && !string.IsNullOrWhiteSpace((string)displayNameAttribute.LocalizableDisplayName))
            {
                displayName = (string)displayNameAttribute.LocalizableDisplayName;
            }

            result.Add(new MapPushpinEntityType()
            {
                DisplayName = displayName,
                TypeName = entityType.Name,
                Types = types.ToArray(),
                PropertyFilter = GetMapPushpinPropertyFilter(entityType, filters),
            });
        }

        return result.ToArray();
    }

    /// <summary>
    /// Resolves a simple type name to one localizable metadata entry. A single match outside the
    /// excluded namespace wins. When there are several, exactly one whose full name contains the
    /// core namespace is chosen. No match, or two non-core types with the same name, returns null.
    /// </summary>
    public TypeMetadataBase? GetLocalizableEntityMetadata(string entityName, ReadOnlyCollection<TypeMetadataBase> types)
    {
        var sameNameEntityTypes = types.Where(t =>
                t.Name == entityName &&
                !t.FullName.StartsWith(em2sNamespace) &&
                typeof(ILocalizableEntity).IsAssignableFrom(t.ClrType))
            .ToList();

        if (sameNameEntityTypes.Count == 1)
        {
            return sameNameEntityTypes[0];
        }
        var coreTypes = sameNameEntityTypes.Where(t => t.FullName.Contains(influxCoreNamespace));
        if (coreTypes.Count() == 1)
        {
            return coreTypes.First();
        }
        return null;
    }

    public async Task<MapColoredPushpinResult> GetMapColoredPushpinResultAsync(MapColoredPushpinQuery query, ReadOnlyCollection<TypeMetadataBase> types, CancellationToken cancellationToken)
    {
        // Throws before any hierarchy or time series work when the data source settings are not
        // supported for this layer.
        ValidateGetMapColoredPushpinQuery(query);

        var nodes = GetAssignableNodes(query.EntitiesTypeNames, types, query.EntityTypesWithFilter);

        // Here endTime only sets the time context used for tag lookup; the sample read itself uses
        // the query's own start and end times.
        var pushpinsWithQuantity = await GetPushpinsAsync(query, nodes, query.EndTime, cancellationToken);

        // Only types that produced at least one pin get a definition, compared by simple type
        // name. No property filters are attached because an empty filter array is passed.
        var queriedTypes = nodes
            .Select(n => n.Entity.GetType())
            .Distinct()
            .Where(x => pushpinsWithQuantity.Pushpins.Any(p => p.EntityInfo.Type.Equals(x.Name)));

        return new MapColoredPushpinResult
        {
            Pushpins = pushpinsWithQuantity.Pushpins.ToArray(),
            TypesDefinitions = GetTypeMetadatas(queriedTypes, []),
            ColorScale = GetColorLegendScale(query.DataSource, pushpinsWithQuantity.Quantity)
        };
    }

    /// <summary>
    /// Each requested entity type carries its own time series choice. Nodes are therefore split by
    /// type name and read group by group, and each group is awaited before the next starts.
    /// </summary>
    public async Task<MapColorScaledPushpinResult> GetMapColorScaledPushpinResultAsync(MapColorScaledPushpinQuery query, ReadOnlyCollection<TypeMetadataBase> types, CancellationToken cancellationToken)
    {
        var nodes = GetAssignableNodes(query.Entities.Select(e => e.Type).ToArray(), types, query.EntityTypesWithFilter);

        var pushpins = new Collection<MapColoredPushpin>();
        foreach (var queryTypes in query.Entities)
        {
            // Matches the exact runtime type name. An entity of a subtype that GetAssignableNodes
            // pulled in through a base-type request is skipped here unless its own type name is
            // also requested.
            var entities = nodes
                .Where(n => n.Entity.GetType().Name == queryTypes.Type)
                .Select(n => n.Entity);
            // FilterDataWithArrivalTime is passed on as the snapshot flag for both the tag lookup
            // and the sample read.
            var pushpinsWithQuantity = await GetPushpinsAsync(entities, queryTypes, query.EndTime, query.TimeContext.FilterDataWithArrivalTime, cancellationToken);
            pushpins.AddRange(pushpinsWithQuantity.Pushpins);
        }

        var queriedTypes = nodes
            .Select(n => n.Entity.GetType())
            .Distinct()
            .Where(x => pushpins.Any(p => p.EntityInfo.Type.Equals(x.Name)));

        return new MapColorScaledPushpinResult
        {
            Pushpins = pushpins.ToArray(),
            TypesDefinitions = GetTypeMetadatas(queriedTypes, [])
        };
    }

    /// <summary>
    /// Allowed sample types are Observed, Best and LastForecast, and allowed aggregations are None,
    /// Sum, Min, Max and Avg. A zero-length window, where start equals end, is rejected unless the
    /// aggregation is None.
    /// </summary>
    private static void ValidateGetMapColoredPushpinQuery(MapColoredPushpinQuery query)
    {
        if (query.DataSource.DataSamplesType is not DataSamplesTypes.Observed and not DataSamplesTypes.Best and not DataSamplesTypes.LastForecast)
        {
            throw new InvalidOperationException("Invalid dataSamplesType configuration found (layerType = 'coloredPushPin') : allowed values are 0 (Observed), 1 (Best), 2 (LastForecast) for this type of layer.");
        }
        if (query.DataSource.Aggregation is not AggregationFunction.None and not AggregationFunction.Sum and not AggregationFunction.Min and not AggregationFunction.Max and not AggregationFunction.Avg)
        {
            throw new InvalidOperationException("Invalid aggregation configuration found (layerType = 'coloredPushPin') : allowed values are 0 (None), 1 (Sum), 2 (Min), 3 (Max), 4(Avg) for this type of layer.");
        }

        if (query.StartTime == query.EndTime && query.DataSource.Aggregation != AggregationFunction.None)
        {
            throw new InvalidOperationException("Invalid configuration found (layerType = 'coloredPushPin') : observedHorizonSeconds and forecastHorizonSeconds cannot both be equal to zero if aggregation is strictly higher than 0.");
        }
    }

    /// <summary>
    /// Converts the configured filter for this type into client values. When no filter exists, when
    /// the type metadata is unknown or when the property is unknown, the result is null, with a
    /// warning in the last two cases. The pushpin type is still returned, just without a filter.
    /// </summary>
    private MapPushpinPropertyFilter? GetMapPushpinPropertyFilter(Type entityType, EntityTypesWithFilter[] filters)
    {
        // Only the first filter with this simple type name is used; any others for the same name
        // are ignored.
        var filter = filters.FirstOrDefault(f => f.Type == entityType.Name)?.Filter;
        if (filter == null)
        {
            return null;
        }

        var typeMetadata = modelMetadata.GetTypeMetadata(entityType);
        if (typeMetadata == null)
        {
            logger.LogWarning("Type {EntityTypeName} not found in model metadata", entityType.Name);
            return null;
        }

        var property = typeMetadata.Properties.FirstOrDefault(p => p.Name == filter.PropertyName);
        if (property == null)
        {
            logger.LogWarning("Property {FilterPropertyName} not found on type {TypeMetadataName}", filter.PropertyName, typeMetadata.Name);
            return null;
        }

        var mapPushpinPropertyFilter = new MapPushpinPropertyFilter
        {
            PropertyName = filter.PropertyName
        };

        // For enum properties each configured value must equal a field name. Values that match
        // nothing are logged and dropped, and matched ones use the field display name as their
        // label. If no value matches, the result is an empty list, not null.
        if (property.Type is EnumMetadata enumMetadata)
        {
            var propertyValues = new List<MapPushpinPropertyFilterValue>();
            foreach (var value in filter.PropertyValues)
            {
                var enumField = enumMetadata.Fields.FirstOrDefault(f => f.Name == value);
                if (enumField == null)
                {
                    logger.LogWarning("Enum value {Value} not found on type {EnumTypeName}", value, enumMetadata.Name);
                    continue;
                }

                propertyValues.Add(new MapPushpinPropertyFilterValue
                {
                    Value = enumField.Name,
                    Label = enumField.DisplayName
                });
            }

            mapPushpinPropertyFilter.PropertyValues = propertyValues;
        }
        else
        {
            // Values for other property types are not checked against the model, and each raw
            // string doubles as its label.
            mapPushpinPropertyFilter.PropertyValues = filter.PropertyValues.Select(v => new MapPushpinPropertyFilterValue
            {
                Value = v,
                Label = LocalizableString.FromString(v)
            }).ToArray();
        }

        return mapPushpinPropertyFilter;
    }

    /// <summary>
    /// Selects the nodes to display. Nodes of the default hierarchy that hold an InfluxEntity are
    /// grouped by runtime type, and a group is kept when any requested localizable type is
    /// assignable from it, so asking for a base type also brings in its subtypes. Requested names
    /// that resolve to no single type add nothing.
    /// </summary>
    private ICollection<HierarchyNodeView> GetAssignableNodes(string[] entities, ReadOnlyCollection<TypeMetadataBase> types, EntityTypesWithFilter[] filters)
    {
        var nodesByEntityType = hierarchyService.GetAllNodes(StandardHierarchies.Default).Where(node => node.Entity != null && node.Entity is InfluxEntity).GroupBy(node => node.Entity.GetType()).ToDictionary(n => n.Key, nodes => nodes.ToList());
        var localizableTypes = types
            .Where(t =>
                !t.FullName.StartsWith(em2sNamespace) &&
                typeof(ILocalizableEntity).IsAssignableFrom(t.ClrType))
            .ToReadOnlyCollection();
        var clrTypes = entities
            .Select(entity => GetLocalizableEntityMetadata(entity, localizableTypes)?.ClrType).OfType<Type>().Distinct();
        var nodes = nodesByEntityType
            .Where(node => clrTypes.Any(x => x.IsAssignableFrom(node.Key))).SelectMany(node => node.Value);

        // When filters are given, an entity must satisfy them to stay; with an empty array every
        // assignable node is kept.
        if (filters.Length > 0)
        {
            nodes = nodes.Where(x =>
            {
                return EntityTypesWithFilter.IsEntityMatchingFilters(x.Entity as InfluxEntity, filters);
            });
        }

        // One entity can sit at several nodes of the hierarchy; keeping the first node per entity
        // id returns each entity once.
        return nodes.GroupBy(x => x.Entity.Id).Select(x => x.First()).ToList();
    }

    /// <summary>
    /// For each located entity that has the named series, this remembers the first non-null
    /// quantity and fetches samples for the query window through the fallback service. It reduces
    /// them to one sample, applies scale and offset, and stores the formatted result on the pin.
    /// The pins are the dictionary values, so they are updated in place.
    /// </summary>
    private async Task<MapColoredPushpinsWithQuantity> GetPushpinsAsync(MapColoredPushpinQuery query, ICollection<HierarchyNodeView> nodes, DateTime endTime, CancellationToken cancellationToken)
    {
        var pushpinsDictionary = GetPushpinTimeSeries(query.DataSource.TimeSeriesName, nodes.Select(n => n.Entity), endTime, query.TimeContext.FilterDataWithArrivalTime);

        Quantity? foundQuantity = null;
        foreach (var pushpinForTimeSeries in pushpinsDictionary)
        {
            if (foundQuantity == null && pushpinForTimeSeries.Key.Quantity != null)
            {
                foundQuantity = pushpinForTimeSeries.Key.Quantity;
            }
            var dataSample = AggregateDataSamples(
                await futureFallbackTimeSeriesService.GetDataSamplesAsync(pushpinForTimeSeries.Key, query.TimeContext.QueryTime, query.StartTime, query.EndTime, query.DataSource.DataSamplesType, query.TimeContext.SnapshotTime, cancellationToken)
                    .ConfigureAwait(false),
                query);

            var transformedSamples = InfluxDataSampleHelper.ApplyDataScale(
                query.DataSource.DataScale, query.DataSource.DataOffset, new[] { dataSample });

            // The scaling helper works on an array; a single input must give back exactly one
            // sample, otherwise the series name and id are reported in the exception.
            if (transformedSamples.Length != 1)
            {
                throw new InvalidOperationException($"Scaling failed for series {pushpinForTimeSeries.Key.Name} ({pushpinForTimeSeries.Key.Id})");
            }
            dataSample = transformedSamples[0];

            var formattedDataSample = extendedDataSampleConverter.GetFormattedDataSample(pushpinForTimeSeries.Key, dataSample);
            pushpinForTimeSeries.Value.Value = new ClientFormattedDoubleValue(formattedDataSample);
        }
        // Every pin in the dictionary is returned, whatever the sample turned out to be.
        return new MapColoredPushpinsWithQuantity { Pushpins = pushpinsDictionary.Values, Quantity = foundQuantity };
    }

    /// <summary>
    /// Reads one sample per series at endTime and drops pins whose sample is missing. A pin is
    /// colored only when it has threshold conditions and one of them matches; otherwise its visual
    /// state stays as the constructor left it.
    /// </summary>
    private async Task<MapColoredPushpinsWithQuantity> GetPushpinsAsync(IEnumerable<IEntityBase> entities, EntityPushpin entityPushpin, DateTime endTime, bool isSnapshotMode, CancellationToken cancellationToken)
    {
        var pushpinData = GetPushpinData(entityPushpin, entities, endTime, isSnapshotMode);
        var listColoredPushpin = new List<MapColoredPushpin>();
        Quantity? foundQuantity = null;

        foreach (var coloredPushpin in pushpinData)
        {
            if (foundQuantity == null && coloredPushpin.ScalarTimeSeries.Quantity != null)
            {
                foundQuantity = coloredPushpin.ScalarTimeSeries.Quantity;
            }
            var formattedResult = await futureFallbackTimeSeriesService.GetDataSampleAsync(coloredPushpin.ScalarTimeSeries, endTime, isSnapshotMode, cancellationToken);

            if (!formattedResult.IsMissing)
            {
                // The first entry in list order with a verified condition wins. For entries [red:
                // value > 80, orange: value > 50], a value of 90 picks red, 60 picks orange and 30
                // leaves the default color.
                if (coloredPushpin.ColorConditions?.Any() == true)
                {
                    var colorConditions = GetMatchingColorConditions(coloredPushpin.ColorConditions, formattedResult.Value);
                    if (colorConditions != null)
                    {
                        coloredPushpin.Pushpin.VisualState.Color = colorConditions.Color.ToHexadecimal();
                        coloredPushpin.Pushpin.VisualState.ColorPriority = colorConditions.Priority;
                    }
                }
                var formattedDataSample = extendedDataSampleConverter.GetFormattedDataSample(coloredPushpin.ScalarTimeSeries, formattedResult);
                coloredPushpin.Pushpin.Value = new ClientFormattedDoubleValue(formattedDataSample);
                listColoredPushpin.Add(coloredPushpin.Pushpin);
            }
        }
        return new MapColoredPushpinsWithQuantity { Pushpins = listColoredPushpin, Quantity = foundQuantity };
    }

    /// <summary>
    /// Maps each located localizable entity that has the named scalar series to a new pin carrying
    /// its tags. Entities without a location or without that series get no pin. Dictionary.Add
    /// throws if two entities return the same series as a key.
    /// </summary>
    private Dictionary<ScalarTimeSeries, MapColoredPushpin> GetPushpinTimeSeries(string timeSeriesName, IEnumerable<IEntityBase> entities, DateTime endTime, bool isSnapshotMode)
    {
        var pins = new Dictionary<ScalarTimeSeries, MapColoredPushpin>();
        if (string.IsNullOrWhiteSpace(timeSeriesName))
        {
            throw new InvalidOperationException("A time series name is required");
        }

        IEnumerable<ILocalizableEntity> localizableEntities = entities.OfType<ILocalizableEntity>();
        var timeContext = new TimeContext
        {
            Time = endTime,
            UseMostRecentValues = false,
            FilterDataWithArrivalTime = isSnapshotMode
        };
        // Tags are fetched once for all localizable entities at endTime, and each pin then looks
        // up its own entry.
        var entitiesTags = entityExtraInformationsService.GetTags(localizableEntities.OfType<EntityBase>().ToArray(), timeContext);

        foreach (var entity in localizableEntities)
        {
            if (entity?.Location != null)
            {
                var influxEntity = (InfluxEntity)entity;
                var scalarTimeSeries = influxEntity.GetScalarTimeSeriesByPropertyName(timeSeriesName);
                if (scalarTimeSeries != null)
                {
                    // Entries are matched by reference; an entity with no tag entry gets an empty
                    // tag collection.
                    var tags = entitiesTags.FirstOrDefault(e => (object)e.Entity == influxEntity)?.Tags ?? [];
                    pins.Add(scalarTimeSeries, new MapColoredPushpin(influxEntity) { Tags = tags });
                }
            }
        }
        return pins;
    }

    /// <summary>
    /// Because this is an iterator, nothing runs, not even the tag fetch, until the caller
    /// enumerates the result. Entities that are not threshold-color-scalable, or whose definition
    /// has no series, yield nothing.
    /// </summary>
    private IEnumerable<PushpinData> GetPushpinData(EntityPushpin entityPushpin, IEnumerable<IEntityBase> entities, DateTime endTime, bool isSnapshotMode)
    {
        var timeContext = new TimeContext
        {
            Time = endTime,
            UseMostRecentValues = false,
            FilterDataWithArrivalTime = isSnapshotMode
        };

        // Tags are requested for every given entity, including ones skipped below for lacking a
        // location or the localizable interface.
        var entitiesTags = entityExtraInformationsService.GetTags(entities.ToArray(), timeContext);

        foreach (var entity in entities.OfType<ILocalizableEntity>())
        {
            if (entity?.Location != null)
            {
                var influxEntity = (InfluxEntity)entity;

                TimeSeriesThresholdColorScaleDefinition? timeSeriesThresholdColorScaleDefinition = null;
                if (influxEntity is IThresholdColorScalable thresholdColorScalable)
                {
                    timeSeriesThresholdColorScaleDefinition = thresholdColorScalable.GetTimeSeriesThresholdColorScaleDefinition(entityPushpin.TimeSeries);
                }

                if (timeSeriesThresholdColorScaleDefinition?.TimeSeries != null)
                {
                    IList<ColorConditions> colorConditions = GetColorConditions(timeSeriesThresholdColorScaleDefinition);
                    // Matching here is by id; SingleOrDefault throws if two tag entries share the
                    // same entity id.
                    var tags = entitiesTags.SingleOrDefault(e => e.Entity.Id == influxEntity.Id)?.Tags ?? [];
                    yield return new PushpinData
                    {
                        ScalarTimeSeries = timeSeriesThresholdColorScaleDefinition.TimeSeries,
                        Pushpin = new MapColoredPushpin(influxEntity) { Tags = tags },
                        ColorConditions = colorConditions
                    };
                }
            }
        }
    }

    /// <summary>
    /// Resolves the color scale by model name and checks that it is not null. It then builds a
    /// legend from the data source minimum and maximum, converted to display units for the
    /// quantity, using the discrete and logarithmic settings.
    /// </summary>
    private RasterImageScale GetColorLegendScale(MapColoredPushpinDataSource dataSource, Quantity? quantity)
    {
        var colorScale = entityStore.Entities.GetColorScaleOrRainbow(dataSource.ColorModelName);
        colorScale.IsNotNull("colorScale");

        var extrema = NumericalExtrema.Create((double?)dataSource.Minimum, (double?)dataSource.Maximum)
            .ScaleToDisplayUnit(quantity);
            
        return ColorizerInterpoler
            .Create(dataSource.DiscreteScale, dataSource.IsLogarithmic, false, colorScale)
            .WithExtrema(extrema)
            .GetLegendScale();
    }

    private static DataSample<double> AggregateDataSamples(DataSample<double>[] dataSamples, MapColoredPushpinQuery query)
    {
        // None uses its own aggregator; every other allowed function goes to the general
        // aggregator over the start–end window.
        ISingleDataSampleResultAggregator aggregator = query.DataSource.Aggregation != AggregationFunction.None ? new SingleDataSampleResultAggregator(query.DataSource.Aggregation) : (ISingleDataSampleResultAggregator)new SingleDataSampleResultNoneAggregator();
        return aggregator.AggregateDataSamples(dataSamples, query.StartTime, query.EndTime);
    }
    /// <summary>
    /// A null condition counts as not verified; when no entry has a verified condition, the result
    /// is null.
    /// </summary>
    private static ColorConditions? GetMatchingColorConditions(IList<ColorConditions> colorConditionsList, double value) => colorConditionsList.FirstOrDefault(colorConditions => colorConditions.Conditions.Any(condition => condition?.IsConditionVerified(value) ?? false));

    /// <summary>
    /// Builds one color entry for each non-null threshold whose scale color id is found among the
    /// scale values. Each entry takes that scale value's color and priority and the threshold's
    /// conditions. A missing scale, scale values or thresholds list gives an empty list, so the pin
    /// keeps its default color.
    /// </summary>
    private static IList<ColorConditions> GetColorConditions(TimeSeriesThresholdColorScaleDefinition timeSeriesThresholdColorScaleDefinition)
    {
        var colorConditionsList = new List<ColorConditions>();

        if (timeSeriesThresholdColorScaleDefinition.ThresholdColorScale == null ||
            timeSeriesThresholdColorScaleDefinition.ThresholdColorScale.ScaleValues == null ||
            timeSeriesThresholdColorScaleDefinition.SensorThresholds == null)
        {
            return colorConditionsList;
        }

        foreach (SensorThreshold? threshold in timeSeriesThresholdColorScaleDefinition.SensorThresholds)
        {
            if (threshold != null)
            {
                var scaleValue = timeSeriesThresholdColorScaleDefinition.ThresholdColorScale.ScaleValues
                    .FirstOrDefault(v => v.Id == threshold.ThresholdScaleColorId);

                if (scaleValue != null)
                {
                    colorConditionsList.Add(new ColorConditions
                    {
                        Color = scaleValue.Color,
                        Priority = scaleValue.Priority,
                        Conditions = threshold.Conditions
                    });
                }
            }
        }
        return colorConditionsList;
    }
}
