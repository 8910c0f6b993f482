/*
 * Builds steady-flow ECP results for collection-system entities. GetData assembles one view for a
 * hierarchy node and its enabled siblings, and GetExportData streams one report row for each
 * collection system under the given nodes. Both split the requested UTC period into local one-day
 * intervals and create an ECPComputation per entity from its attached SteadyFlowAreaProperties.
 * They keep only days where every time series is valid and the computed ECPm, ECPp and, for the
 * main entity, ECP waste samples exist and are non-negative. The kept samples are then summed,
 * averaged per day or regressed. Linked entities are cut to one shared set of days, so their
 * figures cover the same days.
 */
using System.Diagnostics;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.Users;

namespace FendaVia.Influx.WebApi.ECP;

public class ECPService : IECPService
{
    /// <summary>
    /// Produces the per-day ECPm, ECPp and ECP waste samples, the per-interval linear infiltration
    /// and the rain-per-over-volume points that the builders below aggregate.
    /// </summary>
    private readonly IECPComputationService ecpComputationService;
    private readonly IRainEventRepository rainEventRepository;
    private readonly IExecutionEntityStore executionEntityStore;
    private readonly ITimeService timeService;
    private readonly IExtendedFormattedDataSampleConverter dataSampleConverter;
    /// <summary>
    /// Resolved once in the constructor from the quantity service. It formats every ECP volume,
    /// whether summed, averaged per day or per sample.
    /// </summary>
    private readonly Quantity volumeQuantity;
    /// <summary>
    /// Used for rainfall samples, the rain accumulation total and the precipitation axis of the
    /// rain-per-over-volume points.
    /// </summary>
    private readonly Quantity precipitationQuantity;
    /// <summary>
    /// Resolved from the Factor standard quantity. It formats ratios such as valid days over total
    /// days, waterproofing coefficients, volume shares and correlation coefficients.
    /// </summary>
    private readonly Quantity percentQuantity;

    /// <summary>
    /// Per-day ECPm and ECPp samples for one linked (sibling) entity. Linked entities carry no
    /// waste series.
    /// </summary>
    private record LinkedEntityConfigurationPartialResults
    {
        public DataSample<double>[] EcppSamples { get; init; }
        public DataSample<double>[] EcpmSamples { get; init; }
    }
    /// <summary>
    /// Per-day ECPp, ECPm and ECP waste samples for the entity being viewed or exported. Each array
    /// holds at most one sample per interval, because the interval filters look up samples with
    /// SingleOrDefault.
    /// </summary>
    private record EntityConfigurationPartialResult
    {
        public DataSample<double>[] EcppSamples { get; init; }
        public DataSample<double>[] EcpmSamples { get; init; }
        public DataSample<double>[] EcpwSamples { get; init; }
    }
    /// <summary>
    /// Pairs the raw partial results with the days that passed both the time-series check and the
    /// non-negative partial-result check. The raw samples may still include days outside
    /// ValidIntervals until FilterEntityConfigurationPartialResults is applied.
    /// </summary>
    private record EntityPartialResultWithValidIntervals
    {
        public EntityConfigurationPartialResult EntityPartialResult { get; init; }
        public InfluxPeriodInterval[] ValidIntervals { get; init; }
    }

    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
    /// <summary>
    /// Appended after the formatted impervious surface value, for example "12.5 ha".
    /// </summary>
    private static readonly string imperviousSurfaceQuantitySymbol = "ha";
    /// <summary>
    /// Appended after the formatted network length of each area in GetData.
    /// </summary>
    private static readonly string networkLengthQuantitySymbol = "km";

    public ECPService(IECPComputationService ecpComputationService, IRainEventRepository rainEventRepository, IExecutionEntityStore executionEntityStore, ITimeService timeService, IQuantityService quantityService, IExtendedFormattedDataSampleConverter dataSampleConverter)
    {
        this.ecpComputationService = ecpComputationService;
        this.rainEventRepository = rainEventRepository;
        this.executionEntityStore = executionEntityStore;
        this.timeService = timeService;
        this.dataSampleConverter = dataSampleConverter;

        // The quantities are looked up here, not per request, so every call formats with the same
        // units.
        volumeQuantity = quantityService.GetQuantity(StandardQuantities.Volume);
        precipitationQuantity = quantityService.GetQuantity(StandardQuantities.Precipitation);
        percentQuantity = quantityService.GetQuantity(StandardQuantities.Factor);
    }

    /// <summary>
    /// Returns null, not an empty configuration, when the entity has no steady-flow properties or
    /// they are disabled. It throws NotSupportedException when the node is not an entity node or
    /// its entity is not a CollectionSystemBase.
    /// </summary>
    public ECPViewConfiguration GetData(HierarchyNodeView nodeView, DateTime startTime, DateTime endTime)
    {
        ValidationHelper.IsUtcDateTime(startTime);
        ValidationHelper.IsUtcDateTime(endTime);
        ValidationHelper.IsGreaterOrEqualThan(endTime, startTime);
        ValidationHelper.IsNotNull(nodeView);

        if (nodeView.Node is not EntityHierarchyNode node)
        {
            throw new NotSupportedException("Impossible to get data from this node");
        }

        if (node.Entity is not CollectionSystemBase)
        {
            throw new NotSupportedException($"No entity has been found with the identifier {node.Entity.Id}");
        }

        var steadyFlowAreaProperties = GetSteadyFlowProperty(node.Entity as CollectionSystemBase);
        // Comparing with true covers two cases at once: a missing property object, where the
        // null-conditional gives null, and a disabled one.
        if (steadyFlowAreaProperties?.Enable != true)
        {
            return null;
        }

        var ecpConfiguration = new ECPViewConfiguration();

        // The period is cut on local day boundaries, so each interval is one local day expressed
        // in UTC.
        var computePeriod = GetComputePeriod(startTime, endTime);

        // TotalDays counts every day of the period, valid or not. It is the denominator of the
        // valid-days ratio below.
        ecpConfiguration.TotalDays = computePeriod.Intervals.Length;

        // Initialize the color scale
        SteadyFlowDiagnosticSettings settings = executionEntityStore.GetSingleton<SteadyFlowDiagnosticSettings>();
        // A color scale configured in the diagnostic settings takes precedence. Otherwise the
        // scale registered under "ValidDaysEcp" is used, or a rainbow scale when none is found.
        ColorScale colorScale = settings.ColorScale ?? executionEntityStore.Entities.GetColorScaleOrRainbow("ValidDaysEcp");
        ecpConfiguration.ColorScale = new ClientColorScale(colorScale, percentQuantity);

        // Select the current ecp computation
        var currentEntityComputation = InitializeComputationInformation(
            startTime: startTime,
            endTime: endTime,
            entity: node.Entity as CollectionSystemBase);

        // Select all the area(the current entity + the siblings) to take into account for the json response and fill with area properties
        var siblings = nodeView.GetSiblings();
        // This is a lazy iterator. It is enumerated again by each later foreach, so the
        // steady-flow lookup, and any missing-property warning, runs again on each pass.
        IEnumerable<CollectionSystemBase> activeEcpComputationAreas = FilterActiveEcpComputationAreas(siblings);
        ecpConfiguration.AppendArea(activeEcpComputationAreas.ToArray());

        foreach (var area in ecpConfiguration.Areas)
        {
            // SingleOrDefault throws if two rain areas share the identifier. A missing match only
            // logs a warning and leaves that area's surface and network length unset.
            var rainArea = executionEntityStore.Entities.OfType<RainArea>().SingleOrDefault(e => e.Id == area.Entity.Id);
            if (rainArea is null)
            {
                TraceSource.TraceWarning($"No rain entity matched identifier '{area.Entity.Id}'");
                continue;
            }

            area.ImperviousSurface = GetAreaImperviousSurface(rainArea);
            area.NetworkLength = ConvertToClientFormattedDoubleValue((rainArea as CollectionSystemBase).NetworkLength, networkLengthQuantitySymbol);
        }

        // The current entity's valid days come only from its own series and partial results. The
        // intersection applied to linked entities below does not affect them.
        var entityPartialResult = GetValidIntervals(currentEntityComputation, computePeriod.Intervals);
        // Cutting the raw samples to the valid days before building ensures that sums and per-day
        // averages ignore days dropped for negative or missing partial results.
        var filteredEntityPartialResult = FilterEntityConfigurationPartialResults(entityPartialResult.EntityPartialResult, entityPartialResult.ValidIntervals);
        var entityConfiguration = BuildEntityConfiguration(currentEntityComputation, filteredEntityPartialResult, entityPartialResult.ValidIntervals);
        ecpConfiguration.ValidDays = entityPartialResult.ValidIntervals.Length;
        // Ratio of valid days to all days, for example 24 valid out of 30 gives 0.8. If the period
        // holds no intervals, this double division yields NaN rather than throwing.
        var validDaysRatio = (double)entityPartialResult.ValidIntervals.Length / computePeriod.Intervals.Length;
        ecpConfiguration.ValidTotalVolumeRatio = ClientFormattedDoubleValue.Create(validDaysRatio, percentQuantity);

        // Partial linked entity results are intervals with ECPm and ECPp samples 
        var linkedEntities = new List<LinkedEntityConfiguration>();
        // Keyed by entity Id. Add throws if two active areas share an Id.
        Dictionary<Guid, LinkedEntityConfigurationPartialResults> linkedPartialResults = [];
        var linkedEntityComputations = new Dictionary<Guid, ECPComputation>();
        // This narrows with every linked entity until it holds only the days valid for all of
        // them.
        var intervals = computePeriod.Intervals;

        // Initialize raw partial result with with ecpm and ecpp for each linkedEntity, to be able to find ok intervals one time
        foreach (var linkedEntity in activeEcpComputationAreas)
        {
            var linkedEntityComputation = InitializeComputationInformation(
                        startTime: startTime,
                        endTime: endTime,
                        entity: linkedEntity);

            linkedEntityComputations.Add(linkedEntity.Id, linkedEntityComputation);
            var datasamples = linkedEntityComputation.GetAllSamples();
            // Days are removed from the running set when any of this entity's time series is
            // invalid or missing on them.
            var validIntervals = GetValidDays(computePeriod.Intervals, datasamples);
            var removedIntervals = computePeriod.Intervals.Except(validIntervals).ToArray();
            // For example, with days D1 to D5, entity A valid on D1 to D4 and entity B valid on D2
            // to D5: after A the set is D1 to D4, after B it is D2 to D4. A's partial results were
            // built on D1 to D4 and B's on D2 to D4.
            intervals = intervals.Except(removedIntervals).ToArray();
            // Partial results are computed on the set as it stands at this step, so earlier
            // entities may hold samples for days that later entities drop. Those samples are
            // trimmed in the second loop.
            linkedPartialResults.Add(linkedEntity.Id, BuildPartialLinkedEntityResults(linkedEntityComputations[linkedEntity.Id], intervals));
        }

        // Filter invalid intervals base on linkedEntity raw samples
        var intervalsWithPartialResults = FilterIntervalsWithPartialResults(linkedPartialResults.Values, intervals);

        // Remove invalid intervals data from raw partial result 
        foreach (var linkedEntity in activeEcpComputationAreas)
        {
            var linkedEntityComputation = linkedEntityComputations[linkedEntity.Id];
            // Every linked entity is cut to the same final day set, so their per-day averages
            // share one denominator.
            var linkedPartialResult = FilterLinkedEntityConfigurationPartialResults(linkedPartialResults[linkedEntity.Id], intervalsWithPartialResults);
            var linkedEntityConfiguration = BuildLinkedEntity(
                entityComputation: linkedEntityComputation,
                partialResults: linkedPartialResult,
                intervals: intervalsWithPartialResults);
            linkedEntities.Add(linkedEntityConfiguration);
        }

        ecpConfiguration.Entity = entityConfiguration;
        ecpConfiguration.LinkedEntities = [.. linkedEntities];
        return ecpConfiguration;
    }

    /// <summary>
    /// This is an iterator method, so the null check on request and all computation run only when
    /// the caller starts enumerating, not at the call. Each row is produced on demand, one entity
    /// at a time.
    /// </summary>
    public IEnumerable<IClientEcpEntity> GetExportData(EcpReportRequest request, IEnumerable<HierarchyNodeView> nodes)
    {
        ValidationHelper.IsNotNull(request);

        var computePeriod = GetComputePeriod(request.Start, request.End);

        // Entities are collected from every node into an array first. An entity reached from two
        // nodes is therefore exported twice.
        foreach (var node in nodes.SelectMany(e => e.SelectEntities<CollectionSystemBase>()).ToArray())
        {
            // The row starts with the entity's descriptive fields. The ECP figures are filled in
            // only when at least one valid day exists, so entities without valid days still
            // produce a row.
            var headerEntity = ConvertToClientEcpEntity(node);
            // Select the current ecp computation
            var currentEntityComputation = InitializeComputationInformation(
                startTime: request.Start,
                endTime: request.End,
                entity: node);

            var partialResults = GetValidIntervals(currentEntityComputation, computePeriod.Intervals);

            var filteredPartialResult = FilterEntityConfigurationPartialResults(partialResults.EntityPartialResult, partialResults.ValidIntervals);
            // Rain per over volume is computed on the valid days only. Its values feed both the
            // active area and the regression.
            var linearPartElementFilterResult = currentEntityComputation.ComputeRainPerOverVolume(ecpComputationService, rainEventRepository, executionEntityStore, partialResults.ValidIntervals);
            // The computation's samples are not narrowed to the valid intervals here before
            // computing rainfall, unlike in BuildEntityConfiguration. The accumulation therefore
            // covers whatever samples the computation holds.
            var rainFalls = currentEntityComputation.ComputeRainfall(dataSampleConverter, precipitationQuantity);
            var theoreticalRejectionPerCapita = node.TheoreticalRejectionPerCapita;
            var activeArea = VectorMathHelper.ComputeActiveArea([.. linearPartElementFilterResult.Select(s => s.Value)]);
            var yRegression = VectorMathHelper.ComputeLinearRegression(linearPartElementFilterResult.ToClientVector2DDataSample(request.Start, dataSampleConverter, volumeQuantity, precipitationQuantity));

            if (partialResults.ValidIntervals.Length > 0)
            {
                // Totals are sums over the valid days only, because the partial results were
                // filtered just above.
                var ecpw = filteredPartialResult.EcpwSamples.Sum(sample => sample.Value);
                var ecpp = filteredPartialResult.EcppSamples.Sum(sample => sample.Value);
                var ecpm = filteredPartialResult.EcpmSamples.Sum(sample => sample.Value);
                var ecpwFormatted = volumeQuantity.ConvertAndFormatToDisplayUnit(ecpw);
                var ecppFormatted = volumeQuantity.ConvertAndFormatToDisplayUnit(ecpp);
                var ecpmFormatted = volumeQuantity.ConvertAndFormatToDisplayUnit(ecpm);
                // The total is formatted from the raw sum of the three series, so the share ratios
                // below add up to about one.
                var totalEcpFormatted = volumeQuantity.ConvertAndFormatToDisplayUnit(ecpw + ecpp + ecpm);

                headerEntity.AreaInstantWasteWaterVolume = ecpwFormatted.FormattedValue;
                headerEntity.AreaInstantECPVolume = ecppFormatted.FormattedValue;
                headerEntity.AreaInstantECPMVolume = ecpmFormatted.FormattedValue;
                headerEntity.AreaInstantTotalVolume = totalEcpFormatted.FormattedValue;
                headerEntity.LinearInfiltrationFactor = currentEntityComputation.ComputeLinearInfiltration(ecpComputationService, partialResults.ValidIntervals, dataSampleConverter, volumeQuantity).FormattedValue;
                // Same ratio as in GetData, for example 24 valid days out of 30 gives 0.8,
                // formatted with the factor quantity.
                headerEntity.ValidTotalVolumeRatio = percentQuantity.ConvertAndFormatToDisplayUnit(partialResults.ValidIntervals.Length / (double)computePeriod.Intervals.Length).FormattedValue;
                // This is the mean daily wastewater of the valid days in display units divided by
                // the theoretical rejection per capita. For example, 3000 over 30 valid days is 100
                // per day, and 100 / 0.15 gives about 667.
                headerEntity.TheoreticalPopulationEquivalent = ecpwFormatted.Value / partialResults.ValidIntervals.Length / theoreticalRejectionPerCapita;
                headerEntity.RainAccumulationArea = precipitationQuantity.ConvertAndFormatToDisplayUnit(rainFalls.Sum(sample => sample.Value)).FormattedValue;
                headerEntity.ActiveSurface = activeArea;
                headerEntity.CorrelationCoefficient = percentQuantity.ConvertAndFormatToDisplayUnit(yRegression.CorrelationCoefficient).FormattedValue;

                // Uses the impervious surface, falling back to the entity's own surface. A missing
                // or non-positive surface leaves the waterproofing coefficient unset.
                var surfaceToUse = GetSurfaceToUse(entity: node, time: request.Start).Value;
                if (surfaceToUse.HasValue && surfaceToUse.Value > 0)
                {
                    // Active surface divided by the reference surface, for example 3 over 12 gives
                    // 0.25.
                    headerEntity.WaterproofingCoefficient = percentQuantity.ConvertAndFormatToDisplayUnit(headerEntity.ActiveSurface.Value / surfaceToUse.Value).FormattedValue;
                }

                // Guarding on a positive total avoids dividing by zero when all three series sum
                // to nothing.
                if (totalEcpFormatted.Value > 0)
                {
                    headerEntity.WastWaterVolumeRatio = percentQuantity.ConvertAndFormatToDisplayUnit(ecpwFormatted.Value / totalEcpFormatted.Value).FormattedValue;
                    headerEntity.ParasiticClearWaterVolumeRatio = percentQuantity.ConvertAndFormatToDisplayUnit(ecppFormatted.Value / totalEcpFormatted.Value).FormattedValue;
                    headerEntity.MeteoricClearWaterVolumeRatio = percentQuantity.ConvertAndFormatToDisplayUnit(ecpmFormatted.Value / totalEcpFormatted.Value).FormattedValue;
                }
            }

            yield return headerEntity;
        }
    }

    /// <summary>
    /// A sewage system is used as is. A plain collection system is paired with its nearest
    /// enclosing sewage system, which may be null. Any other CollectionSystemBase throws
    /// NotSupportedException.
    /// </summary>
    private static ClientEcpEntity ConvertToClientEcpEntity(CollectionSystemBase entity)
    {
        if (entity is CollectionSewageSystem collectionSewageSystem)
        {
            return new ClientEcpEntity(collectionSewageSystem);
        }

        if (entity is CollectionSystem collectionSystem)
        {
            var collectionSewageSystemForCs = GetParentCollectionSewageSystem(entity);
            return new ClientEcpEntity(collectionSystem, collectionSewageSystemForCs);
        }

        throw new NotSupportedException($"Impossible to compute ecp on {entity.Name}({entity.Id})");
    }

    /// <summary>
    /// A day is kept only if every series passes IsPeriodValid for it, and the check stops at the
    /// first failing series. With no series at all, every day is kept. The input order of intervals
    /// is preserved.
    /// </summary>
    internal static InfluxPeriodInterval[] GetValidDays(InfluxPeriodInterval[] intervals, IEnumerable<TimeSeriesDataSamples<double>> timeseriesSamples)
    {
        var validDays = new List<InfluxPeriodInterval>();
        foreach (var interval in intervals)
        {
            bool hasInvalidPeriod = false;
            foreach (var timeserieSample in timeseriesSamples)
            {
                if (!IsPeriodValid(interval.StartTime, interval.EndTime, timeserieSample.DataSamples))
                {
                    hasInvalidPeriod = true;
                    break;
                }
            }

            if (!hasInvalidPeriod)
            {
                validDays.Add(interval);
            }
        }

        return validDays.ToArray();
    }

    /// <summary>
    /// This is a two-stage filter. Days are first checked on the raw time series, partial results
    /// are computed on the surviving days, and then any day whose ECPm, ECPp or waste sample is
    /// missing or negative is dropped as well.
    /// </summary>
    private EntityPartialResultWithValidIntervals GetValidIntervals(ECPComputation ecpComputation, InfluxPeriodInterval[] intervals)
    {
        var timeseriesSamples = ecpComputation.GetAllSamples();
        var validDays = GetValidDays(intervals, timeseriesSamples);
        var entityPartialResult = BuildPartialResults(ecpComputation, validDays);
        var validIntervals = FilterIntervalsWithPartialResults(entityPartialResult, validDays);
        return new EntityPartialResultWithValidIntervals { EntityPartialResult = entityPartialResult, ValidIntervals = validIntervals };
    }

    /// <summary>
    /// The intervals are the common day set of all linked entities. Per-day volumes here are
    /// divided by that count, so linked entities are compared over the same number of days.
    /// </summary>
    private LinkedEntityConfiguration BuildLinkedEntity(ECPComputation entityComputation, LinkedEntityConfigurationPartialResults partialResults, InfluxPeriodInterval[] intervals)
    {
        ValidationHelper.IsNotNull(entityComputation);
        ValidationHelper.IsGreaterOrEqualThan(intervals.Length, 0);

        // The earliest interval start stamps the aggregated values. With no intervals the minimum
        // UTC value is used, because Min would throw on an empty sequence.
        var startTime = intervals.Length > 0 ? intervals.Min(interval => interval.StartTime) : DateTimeHelper.UtcMinValue;

        // Filtering partial result to only kepp samples on intervals
        entityComputation.FilterSamplesOnIntervals(intervals);
        // Linear infiltration is computed after the samples are narrowed to the intervals, so it
        // only sees the common days.
        var linearInfiltration = entityComputation.ComputeLinearInfiltration(ecpComputationService, intervals, dataSampleConverter, volumeQuantity);
        var ecppSamples = partialResults.EcppSamples;
        var ecpmSamples = partialResults.EcpmSamples;
        var linearProd = entityComputation.ComputeRainPerOverVolume(ecpComputationService, rainEventRepository, executionEntityStore, intervals).ToArray();
        var activeArea = VectorMathHelper.ComputeActiveArea([.. linearProd.Select(s => s.Value)]);
        var linearParElementResult = linearProd.ToClientVector2DDataSample(startTime, dataSampleConverter, volumeQuantity, precipitationQuantity);

        // The reference surface is chosen with the same impervious-then-surface fallback as in the
        // export.
        var surfaceToUse = GetSurfaceToUse(entityComputation.Entity, startTime);

        // If no usable surface or a negative active area is found, this returns 0, not an empty
        // value.
        var waterproofingCoefficient = GetWaterproofingCoefficient(surfaceToUse, activeArea);

        return new LinkedEntityConfiguration(entityComputation.Entity)
        {
            RainfallPerOverVolumeSamples = new ECPResult<ClientVector2DDataSample>(linearParElementResult),
            LinearProduction = new ECPResult<ClientInstantValue>(linearInfiltration.AsEnumerable()),
            EcppSamples = new ECPResult<ClientInstantValue>(GetInstantValueNormalized(startTime, intervals.Length, ecppSamples, volumeQuantity).AsEnumerable()),
            EcpmSamples = new ECPResult<ClientInstantValue>(GetInstantValueNormalized(startTime, intervals.Length, ecpmSamples, volumeQuantity).AsEnumerable()),
            VolumeQuantitySymbol = GetSymbol(volumeQuantity),
            PrecipitationQuantitySymbol = GetSymbol(precipitationQuantity),
            PercentQuantitySymbol = GetSymbol(percentQuantity),
            ActiveSurface = SanitizeActiveArea(activeArea),
            LinearRegression = VectorMathHelper.ComputeLinearRegression(linearParElementResult),
            WaterproofingCoefficient = ConvertToClientFormattedDoubleValue(waterproofingCoefficient, GetSymbol(percentQuantity), decimalPlaces: 1),
            InfiltrationDensityQuantitySymbol = StringHelper.FormatCurrentCulture(EcpReportResources.InfiltrationDensityQuantitySymbol, GetSymbol(volumeQuantity))
        };
    }

    /// <summary>
    /// Mutates currentEntityComputation by narrowing its samples to the valid intervals. It must
    /// therefore follow GetValidIntervals, which needs the full samples to decide validity.
    /// </summary>
    private EntityConfiguration BuildEntityConfiguration(ECPComputation currentEntityComputation, EntityConfigurationPartialResult partialResult, InfluxPeriodInterval[] validIntervals)
    {
        ValidationHelper.IsNotNull(currentEntityComputation);
        ValidationHelper.IsGreaterOrEqualThan(validIntervals.Length, 0);

        // Use the first interval to get samples values depending of the date
        var startTime = validIntervals.Length > 0 ? validIntervals.Min(interval => interval.StartTime) : DateTimeHelper.UtcMinValue;

        // Filtering to only keep the samples on valid periods
        currentEntityComputation.FilterSamplesOnIntervals(validIntervals);
        var timeseriesSamples = currentEntityComputation.GetAllSamples();
        // The day check is re-run on the narrowed samples. The resulting count, not
        // validIntervals.Length, is the divisor for the daily volumes below.
        var partialIntervals = GetValidDays(validIntervals, timeseriesSamples);
        var ecppSamples = partialResult.EcppSamples;
        var ecpmSamples = partialResult.EcpmSamples;
        var ecpwSamples = partialResult.EcpwSamples;
        // Rainfall here is computed after narrowing, so the rain accumulation sums only the valid
        // days.
        var rainalls = currentEntityComputation.ComputeRainfall(dataSampleConverter, precipitationQuantity);
        var linearProd = currentEntityComputation.ComputeRainPerOverVolume(ecpComputationService, rainEventRepository, executionEntityStore, validIntervals);
        var activeArea = VectorMathHelper.ComputeActiveArea([.. linearProd.Select(s => s.Value)]);
        var linearParElement = linearProd.ToClientVector2DDataSample(startTime, dataSampleConverter, volumeQuantity, precipitationQuantity);

        var surfaceToUse = GetSurfaceToUse(currentEntityComputation.Entity, startTime);

        var waterproofingCoefficient = GetWaterproofingCoefficient(surfaceToUse, activeArea);

        return new EntityConfiguration(currentEntityComputation.Entity)
        {
            InstantEcppSample = new ECPResult<ClientInstantValue>(GetInstantValueSummed(startTime, ecppSamples, volumeQuantity).AsEnumerable()),
            InstantEcpmSample = new ECPResult<ClientInstantValue>(GetInstantValueSummed(startTime, ecpmSamples, volumeQuantity).AsEnumerable()),
            InstantEcpWasteSample = new ECPResult<ClientInstantValue>(GetInstantValueSummed(startTime, ecpwSamples, volumeQuantity).AsEnumerable()),
            EcppSamples = new ECPResult<ClientInstantValue>(ConvertToClientInstantValue(ecppSamples, volumeQuantity)),
            EcpmSamples = new ECPResult<ClientInstantValue>(ConvertToClientInstantValue(ecpmSamples, volumeQuantity)),
            ECPWasteSamples = new ECPResult<ClientInstantValue>(ConvertToClientInstantValue(ecpwSamples, volumeQuantity)),
            Rainfall = new ECPResult<ClientInstantValue>(rainalls),
            RainfallPerOverVolumeSamples = new ECPResult<ClientVector2DDataSample>(linearParElement),
            VolumeQuantitySymbol = GetSymbol(volumeQuantity),
            PrecipitationQuantitySymbol = GetSymbol(precipitationQuantity),
            PercentQuantitySymbol = GetSymbol(percentQuantity),
            ActiveSurface = SanitizeActiveArea(activeArea),
            LinearRegression = VectorMathHelper.ComputeLinearRegression(linearParElement),
            WaterproofingCoefficient = ClientFormattedDoubleValue.Create(waterproofingCoefficient, percentQuantity),
            InfiltrationDensityQuantitySymbol = StringHelper.FormatCurrentCulture(EcpReportResources.InfiltrationDensityQuantitySymbol, GetSymbol(volumeQuantity)),
            RainAccumulation = ConvertToClientFormattedDoubleValue(rainalls.Sum(sample => sample.Value), GetSymbol(precipitationQuantity), decimalPlaces: 1),
            EcppDailyVolume = GetInstantValueNormalized(startTime, partialIntervals.Length, ecppSamples, volumeQuantity),
            EcpmDailyVolume = GetInstantValueNormalized(startTime, partialIntervals.Length, ecpmSamples, volumeQuantity),
            EcpWasteDailyVolume = GetInstantValueNormalized(startTime, partialIntervals.Length, ecpwSamples, volumeQuantity)
        };
    }

    /// <summary>
    /// A lazy filter that yields only systems whose steady-flow properties exist and are enabled.
    /// Systems without properties are skipped after a warning.
    /// </summary>
    private static IEnumerable<CollectionSystemBase> FilterActiveEcpComputationAreas(IEnumerable<CollectionSystemBase> collectionSystems)
    {
        foreach (var collectionSystem in collectionSystems)
        {
            var steadyFlowProperty = GetSteadyFlowProperty(collectionSystem);
            if (steadyFlowProperty != null && steadyFlowProperty.Enable)
            {
                yield return collectionSystem;
            }
        }
    }

    /// <summary>
    /// An empty value is returned when the properties or their impervious surface are missing.
    /// Otherwise the raw value is formatted with the "ha" symbol and no rounding.
    /// </summary>
    internal static ClientFormattedDoubleValue GetAreaImperviousSurface(RainArea rainArea)
    {
        var steadyFlowAreaProperties = GetSteadyFlowProperty(rainArea);
        var areaImperviousSurface = steadyFlowAreaProperties?.ImperviousSurface;
        if (!areaImperviousSurface.HasValue)
        {
            return ClientFormattedDoubleValue.CreateEmpty();
        }

        return ConvertToClientFormattedDoubleValue(areaImperviousSurface.Value, imperviousSurfaceQuantitySymbol);
    }

    /// <summary>
    /// Only logs and returns null when the property is missing. Callers decide whether that is
    /// fatal.
    /// </summary>
    private static SteadyFlowAreaProperties GetSteadyFlowProperty(RainArea rainArea)
    {
        var steadyFlowAreaProperties = rainArea.GetAttachedProperty<SteadyFlowAreaProperties>();
        if (steadyFlowAreaProperties is null)
        {
            TraceSource.TraceWarning($"No steady flow properties found for '{rainArea.Name}' ({rainArea.Id})");
        }
        return steadyFlowAreaProperties;
    }

    /// <summary>
    /// Unlike GetSteadyFlowProperty, a missing property is an error here. Initialize runs on the
    /// new computation before it is returned, so callers always get a prepared computation.
    /// </summary>
    private static ECPComputation InitializeComputationInformation(DateTime startTime, DateTime endTime, CollectionSystemBase entity)
    {
        var steadyFlowAreaProperties = entity.GetAttachedProperty<SteadyFlowAreaProperties>();
        if (steadyFlowAreaProperties is null)
        {
            throw new InvalidOperationException($"No SteadyFlow property attached to the curent entity {entity.Id}.");
        }

        var currentEntityComputation = new ECPComputation(startTime, endTime, entity);
        currentEntityComputation.Initialize(steadyFlowAreaProperties);
        return currentEntityComputation;
    }

    /// <summary>
    /// The interval is half-open. A sample at the exact end time belongs to the next day.
    /// </summary>
    private static bool IsPeriodValid(DateTime startTime, DateTime endTime, IEnumerable<DataSample<double>> samples)
    {
        var orderedSamples = samples.OrderBy(s => s.Time);

        // Getting all samples on the periods time but no include the end of the period (flow consumption rule)
        var samplesOnPeriod = orderedSamples.Where(sample => sample.Time >= startTime && sample.Time < endTime);
        // A single invalid or missing sample inside the day rejects the whole day.
        if (samplesOnPeriod.Any(sample => sample.IsInvalidOrMissing()))
        {
            return false;
        }
        // If there is no data on the period, we test if the sample just before the period is not invalid, 
        // because we will take this sample for computing the result on the first day of the period
        if (!samplesOnPeriod.Any())
        {
            // For example, for a day from 00:00 to 24:00 with no samples, a valid sample at 23:00
            // the previous day makes the day valid. No earlier sample at all makes it invalid.
            var precedingSample = orderedSamples.LastOrDefault(sample => sample.Time < startTime);
            return precedingSample != null && precedingSample.IsValidAndNotMissing();
        }

        return true;
    }

    /// <summary>
    /// Walks up the parent chain and returns the nearest ancestor that is a sewage system, or null
    /// at the root. The entity itself is not checked.
    /// </summary>
    private static CollectionSewageSystem GetParentCollectionSewageSystem(InfluxEntity entity)
    {
        var parent = entity.Parent;
        while (parent is not null)
        {
            if (parent is CollectionSewageSystem collectionSewageSystem)
            {
                return collectionSewageSystem;
            }
            parent = parent.Parent;
        }
        return null;
    }

    /// <summary>
    /// The samples are summed into one value stamped at the given time, then formatted through the
    /// quantity. An empty sequence yields 0.
    /// </summary>
    private ClientInstantValue GetInstantValueSummed(DateTime time, IEnumerable<DataSample<double>> samples, Quantity quantity)
    {
        var sampleSum = samples.Sum(s => s.Value);
        var dataSample = DataSampleHelper.CreateRaw(time, sampleSum);
        return new ClientInstantValue(dataSampleConverter.GetFormattedDataSample(quantity, dataSample));
    }

    /// <summary>
    /// Start and end are converted to local time so the one-day intervals follow local midnights.
    /// The resulting period is converted back to UTC to match sample times.
    /// </summary>
    private ComputePeriod GetComputePeriod(DateTime startTime, DateTime endTime)
    {
        var localStartTime = timeService.ConvertTimeToLocal(startTime);
        var localEndTime = timeService.ConvertTimeToLocal(endTime);
        var intervalSpan = new InfluxPeriodSpan(1, InfluxPeriodSpanUnit.Day);
        var computePeriod = ComputePeriod.CreateFullIntervals(localStartTime, localEndTime, intervalSpan);
        return computePeriod.ToUniversalTime(timeService);
    }

    /// <summary>
    /// Returns the sum divided by the day count, or 0 when there are no days or no samples. This
    /// avoids dividing by zero. The quantity defaults to null.
    /// </summary>
    private ClientInstantValue GetInstantValueNormalized(DateTime time, int validDaysCount, IEnumerable<DataSample<double>> samples, Quantity quantity = null)
    {
        double value = 0;
        if (validDaysCount > 0 && samples.Any())
        {
            value = samples.Sum(sample => sample.Value) / validDaysCount;
        }

        var dataSample = DataSampleHelper.CreateRaw(time, value);
        return new ClientInstantValue(dataSampleConverter.GetFormattedDataSample(quantity, dataSample));
    }

    /// <summary>
    /// The impervious surface is preferred. A missing or non-positive value falls back to the
    /// entity's Surface, and if that is also missing or non-positive an empty value is returned.
    /// </summary>
    private ClientFormattedDoubleValue GetSurfaceToUse(CollectionSystemBase entity, DateTime time, Quantity quantity = null)
    {
        var surface = GetAreaImperviousSurface(entity)?.Value;
        if (!surface.HasValue || surface.Value <= 0)
        {
            surface = entity.Surface;
        }

        if (!surface.HasValue || surface.Value <= 0)
        {
            return ClientFormattedDoubleValue.CreateEmpty();
        }

        var dataSample = DataSampleHelper.CreateRaw(time, surface.Value);
        return new ClientFormattedDoubleValue(dataSampleConverter.GetFormattedDataSample(quantity, dataSample));
    }

    /// <summary>
    /// Each sample keeps its own timestamp. The projection is deferred, so formatting happens when
    /// the result is enumerated.
    /// </summary>
    private IEnumerable<ClientInstantValue> ConvertToClientInstantValue(IEnumerable<DataSample<double>> samples, Quantity quantity = null)
    {
        return samples.Select(sample => new ClientInstantValue(dataSampleConverter.GetFormattedDataSample(quantity, sample)));
    }

    private static string GetSymbol(Quantity quantity)
    {
        // Any null link in the chain yields a null symbol instead of throwing.
        return quantity?.DisplayConfiguration?.DisplayUnit?.Symbol;
    }

    /// <summary>
    /// Rounds only when decimalPlaces is given and uses the current culture's number format. For
    /// example, 2.46 with one decimal and "km" gives "2.5" and "2.5 km". A null value gives an
    /// empty result.
    /// </summary>
    private static ClientFormattedDoubleValue ConvertToClientFormattedDoubleValue(double? value, string symbol, int? decimalPlaces = null)
    {
        if (!value.HasValue)
        {
            return ClientFormattedDoubleValue.CreateEmpty();
        }

        var formattedValue = decimalPlaces.HasValue ? Math.Round(value.Value, decimalPlaces.Value).ToString() : value.ToString();
        var fullValue = formattedValue + " " + symbol;
        return new ClientFormattedDoubleValue(value, formattedValue, fullValue);
    }

    /// <summary>
    /// A day is dropped if any linked entity lacks, or has a negative, ECPm or ECPp sample on it.
    /// SingleOrDefault throws if an entity has more than one sample in the same day. With no
    /// entities, every day is kept.
    /// </summary>
    private static InfluxPeriodInterval[] FilterIntervalsWithPartialResults(IEnumerable<LinkedEntityConfigurationPartialResults> partialResults, InfluxPeriodInterval[] validIntervals)
    {
        var invalidIntervals = new List<InfluxPeriodInterval>();
        foreach (var interval in validIntervals)
        {
            foreach (var partialResult in partialResults)
            {
                var ecpmSample = partialResult.EcpmSamples.SingleOrDefault(s => s.Time < interval.EndTime && s.Time >= interval.StartTime);
                if (ecpmSample == null || ecpmSample.Value < 0)
                {
                    invalidIntervals.Add(interval);
                }
                var ecppSample = partialResult.EcppSamples.SingleOrDefault(s => s.Time < interval.EndTime && s.Time >= interval.StartTime);
                if (ecppSample == null || ecppSample.Value < 0)
                {
                    invalidIntervals.Add(interval);
                }
            }
        }
        // A day may be listed as invalid more than once. Except returns each remaining day once,
        // in the input order, matching days by the interval type's default equality.
        return validIntervals.Except(invalidIntervals).ToArray();
    }

    /// <summary>
    /// Same rule as the linked-entity overload, for a single entity, with the ECP waste series
    /// checked as well.
    /// </summary>
    private static InfluxPeriodInterval[] FilterIntervalsWithPartialResults(EntityConfigurationPartialResult partialResults, InfluxPeriodInterval[] validIntervals)
    {
        var invalidIntervals = new List<InfluxPeriodInterval>();
        foreach (var interval in validIntervals)
        {
            var ecpmSample = partialResults.EcpmSamples.SingleOrDefault(s => s.Time < interval.EndTime && s.Time >= interval.StartTime);
            if (ecpmSample == null || ecpmSample.Value < 0)
            {
                invalidIntervals.Add(interval);
            }
            var ecppSample = partialResults.EcppSamples.SingleOrDefault(s => s.Time < interval.EndTime && s.Time >= interval.StartTime);
            if (ecppSample == null || ecppSample.Value < 0)
            {
                invalidIntervals.Add(interval);
            }
            var ecpwSample = partialResults.EcpwSamples.SingleOrDefault(s => s.Time < interval.EndTime && s.Time >= interval.StartTime);
            if (ecpwSample == null || ecpwSample.Value < 0)
            {
                invalidIntervals.Add(interval);
            }
        }

        return validIntervals.Except(invalidIntervals).ToArray();
    }

    /// <summary>
    /// Active area divided by the reference surface, for example 2 over 8 gives 0.25. A missing
    /// surface or a negative active area yields 0.
    /// </summary>
    private static double GetWaterproofingCoefficient(ClientFormattedDoubleValue imperviousSurface, double activeArea)
    {
        var impervious = imperviousSurface?.Value;
        return impervious is null || activeArea < 0
            ? 0
            : activeArea / impervious.Value;
    }

    /// <summary>
    /// A negative active area becomes null so the client shows no value. NaN passes through,
    /// because any comparison with NaN is false.
    /// </summary>
    private static double? SanitizeActiveArea(double activeArea)
    {
        return !(activeArea < 0)
            ? activeArea
            : null;
    }

    /// <summary>
    /// Keeps only the samples whose time falls in some interval, using the same half-open bounds as
    /// the validity checks.
    /// </summary>
    private static LinkedEntityConfigurationPartialResults FilterLinkedEntityConfigurationPartialResults(LinkedEntityConfigurationPartialResults partialResults, InfluxPeriodInterval[] validIntervals)
    {
        return new LinkedEntityConfigurationPartialResults
        {
            EcpmSamples = partialResults.EcpmSamples.Where(s => validIntervals.Any(i => s.Time >= i.StartTime && s.Time < i.EndTime)).ToArray(),
            EcppSamples = partialResults.EcppSamples.Where(s => validIntervals.Any(i => s.Time >= i.StartTime && s.Time < i.EndTime)).ToArray()
        };
    }
    /// <summary>
    /// Keeps only the samples whose time falls in some interval, on all three series. Each sample
    /// is tested against every interval.
    /// </summary>
    private static EntityConfigurationPartialResult FilterEntityConfigurationPartialResults(EntityConfigurationPartialResult partialResults, InfluxPeriodInterval[] validIntervals)
    {
        return new EntityConfigurationPartialResult
        {
            EcpmSamples = partialResults.EcpmSamples.Where(s => validIntervals.Any(i => s.Time >= i.StartTime && s.Time < i.EndTime)).ToArray(),
            EcppSamples = partialResults.EcppSamples.Where(s => validIntervals.Any(i => s.Time >= i.StartTime && s.Time < i.EndTime)).ToArray(),
            EcpwSamples = partialResults.EcpwSamples.Where(s => validIntervals.Any(i => s.Time >= i.StartTime && s.Time < i.EndTime)).ToArray()
        };
    }

    /// <summary>
    /// The results are materialized with ToArray, so the later filters and lookups do not trigger
    /// the computation again.
    /// </summary>
    private LinkedEntityConfigurationPartialResults BuildPartialLinkedEntityResults(ECPComputation entityComputation, InfluxPeriodInterval[] validIntervals)
    {
        return new()
        {
            EcpmSamples = entityComputation.ComputeEcpmDataSamples(ecpComputationService, validIntervals).ToArray(),
            EcppSamples = entityComputation.ComputeEcppDataSamples(ecpComputationService, validIntervals).ToArray()
        };
    }

    /// <summary>
    /// Same as the linked version, with the ECP waste series added. The three arrays are computed
    /// independently on the same intervals.
    /// </summary>
    private EntityConfigurationPartialResult BuildPartialResults(ECPComputation currentEntityComputation, InfluxPeriodInterval[] validIntervals)
    {
        return new EntityConfigurationPartialResult
        {
            EcpmSamples = currentEntityComputation.ComputeEcpmDataSamples(ecpComputationService, validIntervals).ToArray(),
            EcppSamples = currentEntityComputation.ComputeEcppDataSamples(ecpComputationService, validIntervals).ToArray(),
            EcpwSamples = currentEntityComputation.ComputeEcpwasteDataSamples(ecpComputationService, validIntervals).ToArray()
        };
    }
}
