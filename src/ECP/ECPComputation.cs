/*
 * Works out, for one collection-system entity and a UTC time window, the differences between
 * volumes from "add" and "subtract" steady-flow diagnostic models, a linear infiltration factor,
 * daily rainfall totals and rain per over-volume. The constructor only stores the window and
 * entity. Initialize must run first, because it fills ECPToAdd, ECPToSubstract and the rain
 * samples that the other members read. FilterSamplesOnIntervals is applied to those same two
 * stored sets, which every later Compute method reads. Each Compute method flattens the samples of
 * all models of one kind and hands them to the IECPComputationService along with the intervals.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.Users;
using FendaVia.Influx.WebApi.Rain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.WebApi.ECP
{
    internal class ECPComputation
    {
        private static readonly System.Diagnostics.TraceSource TraceSource = Consts.CreateTraceSource();

        private readonly DateTime startTime;
        private readonly DateTime endTime;
        /// <summary>
        /// Assigned only in Initialize and never null after it, because a null rain series is
        /// replaced by an empty array.
        /// </summary>
        private IEnumerable<DataSample<double>> rainSamples;

        public ECPComputation(DateTime startTime, DateTime endTime, CollectionSystemBase entity)
        {
            this.startTime = startTime;
            this.endTime = endTime;
            Entity = entity;
        }

        public ECPComputeInformation ECPToAdd { get; private set; }
        public ECPComputeInformation ECPToSubstract { get; private set; }
        public CollectionSystemBase Entity { get; }

        /// <summary>
        /// Returns the add-model volumes first, followed by the subtract-model volumes, in a single
        /// array.
        /// </summary>
        public TimeSeriesDataSamples<double>[] GetAllSamples()
        {
            var samples = new List<TimeSeriesDataSamples<double>>();
            samples.AddRange(ECPToAdd.GetAllVolumes());
            samples.AddRange(ECPToSubstract.GetAllVolumes());
            return samples.ToArray();
        }

        public void Initialize(SteadyFlowAreaProperties steadyFlowAreaProperty)
        {
            // Each property holds a list of models, so each side can combine several models'
            // series.
            ECPToAdd = GetVolumes(startTime, endTime, steadyFlowAreaProperty.SteadyFlowDiagModelAdd);
            ECPToSubstract = GetVolumes(startTime, endTime, steadyFlowAreaProperty.SteadyFlowDiagModelSub);
            // A null rain series gives an empty sample set rather than null.
            var sampleSeries = Entity.GetRawRainTimeSeries();
            this.rainSamples = sampleSeries?.GetValidDataSamples(startTime, endTime) ?? Array.Empty<DataSample<double>>();
        }

        public void FilterSamplesOnIntervals(InfluxPeriodInterval[] intervals)
        {
            ECPToAdd.FilterSamplesOnValidIntervals(intervals);
            ECPToSubstract.FilterSamplesOnValidIntervals(intervals);
        }

        /// <summary>
        /// Samples from the steady-volume series of every add model are pooled into one sequence,
        /// and likewise for subtract. The service then works out add minus subtract within the
        /// given intervals.
        /// </summary>
        public IEnumerable<DataSample<double>> ComputeEcppDataSamples(IECPComputationService computationService, InfluxPeriodInterval[] intervals)
        {
            var ECPPAdd = ECPToAdd.ECPPVolumes.SelectMany(series => series.DataSamples);
            var ECPPSubstract = ECPToSubstract.ECPPVolumes.SelectMany(series => series.DataSamples);
            return computationService.ComputeVolumeDifference(intervals, ECPPAdd, ECPPSubstract);
        }

        public IEnumerable<DataSample<double>> ComputeEcpmDataSamples(IECPComputationService computationService, InfluxPeriodInterval[] intervals)
        {
            var ECPMAdd = ECPToAdd.ECPMVolumes.SelectMany(series => series.DataSamples);
            var ECPMSubstract = ECPToSubstract.ECPMVolumes.SelectMany(series => series.DataSamples);
            return computationService.ComputeVolumeDifference(intervals, ECPMAdd, ECPMSubstract);
        }

        public IEnumerable<DataSample<double>> ComputeEcpwasteDataSamples(IECPComputationService computationService, InfluxPeriodInterval[] intervals)
        {
            var ECPWasteAdd = ECPToAdd.ECPWasteVolumes.SelectMany(series => series.DataSamples);
            var ECPWasteSubstract = ECPToSubstract.ECPWasteVolumes.SelectMany(series => series.DataSamples);
            return computationService.ComputeVolumeDifference(intervals, ECPWasteAdd, ECPWasteSubstract);
        }


        /// <summary>
        /// Without a network length there is nothing to divide by, so an empty value is returned
        /// and the service is never called.
        /// </summary>
        public ClientInstantValue ComputeLinearInfiltration(IECPComputationService computationService, InfluxPeriodInterval[] intervals, IExtendedFormattedDataSampleConverter dataSampleConverter, Quantity quantity)
        {
            if (!Entity.NetworkLength.HasValue)
            {
                return ClientInstantValue.CreateEmpty();
            }

            var ECPPAdd = ECPToAdd.ECPPVolumes.SelectMany(series => series.DataSamples);
            var ECPPSubstract = ECPToSubstract.ECPPVolumes.SelectMany(series => series.DataSamples);

            var linearInfiltrationFactor = computationService.ComputeAreaLinearInfiltrationFactor(intervals, ECPPAdd, ECPPSubstract, Entity.NetworkLength.Value);


            // The single result is stamped at the window start, not at each interval.
            var sample = DataSampleHelper.CreateRaw(startTime, linearInfiltrationFactor);

            return new ClientInstantValue(dataSampleConverter.GetFormattedDataSample(quantity, sample));
        }

        public ClientInstantValue[] ComputeRainfall(IExtendedFormattedDataSampleConverter dataSampleConverter, Quantity quantity)
        {
            // Rain samples are summed per day across the window. Buckets reported as missing
            // become 0, so a dry day shows as zero rather than being dropped. For example, with a
            // 3-day window and rain only on day 2, the result holds 0, the day-2 sum and 0.
            var dailySamples = InfluxDataSampleHelper.AggregateDataSamples(startTime, endTime, TimeSpan.FromDays(1), AggregationFunction.Sum, rainSamples);
            return InfluxDataSampleHelper.ReplaceMissing(dailySamples, 0d)
                                         .Where(dataSample => dataSample.IsValidAndNotMissing())
                                         .Select(sample => new ClientInstantValue(quantity.ConvertAndFormatToDisplayUnit(sample)))
                                         .ToArray();
        }

        public IEnumerable<DataSample<Vector2D>> ComputeRainPerOverVolume(IECPComputationService computationService, IRainEventRepository rainEventRepository, IExecutionEntityStore executionEntityStore, InfluxPeriodInterval[] validIntervals)
        {
            // Only valid, non-missing over-volume samples from all add models go to the service.
            var overVolumeAdd = ECPToAdd.RainOverVolume.SelectMany(series => series.DataSamples)
                                                       .Where(sample => sample.IsValidAndNotMissing());

            var overVolumeSubtract = ECPToSubstract.RainOverVolume.SelectMany(series => series.DataSamples)
                                                              .Where(sample => sample.IsValidAndNotMissing());

            // SingleOrDefault throws if two RainArea entities share the Id. Finding none is traced
            // and then raised as InvalidOperationException.
            var rainEntity = executionEntityStore.Entities.OfType<RainArea>().SingleOrDefault(e => e.Id == Entity.Id);
            if (rainEntity == null)
            {
                var message = $"No rain entity matched identifier '{Entity.Id}'";
                TraceSource.TraceError(message);
                throw new InvalidOperationException(message);
            }

            var rainSetting = rainEntity.GetAttachedProperty<RainSetting>();

            var query = new RainEventQuery(Entity.Id, startTime, endTime);
            // Events with no end time are dropped, because an open event cannot form an interval.
            var rainEventIntervals = rainEventRepository.GetRainEvents(query).Where(e => e.EndTime != null)
                                                        .Select(rainEvent => new InfluxPeriodInterval(rainEvent.StartTime, rainEvent.EndTime.Value));

            // Adjacent valid intervals are joined first, so an event that crosses a shared
            // boundary can still fit. For example, [0h,1h] and [1h,2h] become [0h,2h], which keeps
            // an event from 0:30 to 1:30 even though it fits in neither original interval. An
            // event is kept only if a single joined interval covers it entirely.
            var joinedIntervals = JoinIntervals(validIntervals.ToList());
            var filteredIntervals = new List<InfluxPeriodInterval>();
            foreach (var rainEventInterval in rainEventIntervals)
            {
                if (joinedIntervals.Any(interval => interval.StartTime <= rainEventInterval.StartTime && interval.EndTime >= rainEventInterval.EndTime))
                {
                    filteredIntervals.Add(rainEventInterval);
                }
            }

            return computationService.ComputeRainPerOverVolume(overVolumeAdd, overVolumeSubtract, rainSamples, filteredIntervals, rainSetting);
        }

#pragma warning disable CS0618 
        /// <summary>
        /// Checks that both bounds are UTC and that end is not before start. It then builds four
        /// sequences, each with one entry per model: steady volume (ECPP), rain volume (ECPM),
        /// waste-water volume and hourly rain over volume. The Select chains are deferred, so
        /// GetDataSamples runs only when these sequences are enumerated.
        /// </summary>
        internal static ECPComputeInformation GetVolumes(DateTime startTime, DateTime endTime, IList<SteadyFlowDiagnosticModel> models)
        {
            ValidationHelper.IsUtcDateTime(startTime, null);
            ValidationHelper.IsUtcDateTime(endTime, null);
            ValidationHelper.IsGreaterOrEqualThan(endTime, startTime, null);

            var ecppVolumeSamples = models.Select(steadyFlowModel => steadyFlowModel.SteadyVolumeTimeSeries)
                                          .Select(volume => GetDataSamples(startTime, endTime, volume));

            var ecpmVolumeSamples = models.Select(steadyFlowModel => steadyFlowModel.RainVolumeTimeSeries)
                                          .Select(volume => GetDataSamples(startTime, endTime, volume));

            var ecpwasteVolumeSamples = models.Select(steadyFlowModel => steadyFlowModel.WasteWaterVolumeTimeSeries)
                                              .Select(volume => GetDataSamples(startTime, endTime, volume));

            var rainOverVolumeSamples = models.Select(steadyFlowModel => steadyFlowModel.HourlyRainOverVolumeTimeSeries)
                                              .Select(volume => GetDataSamples(startTime, endTime, volume));


            return new ECPComputeInformation(ecppVolumeSamples, ecpmVolumeSamples, ecpwasteVolumeSamples, rainOverVolumeSamples);
        }
#pragma warning restore CS0618


        private static TimeSeriesDataSamples<double> GetDataSamples(DateTime startTime, DateTime endTime, ScalarTimeSeries timeseries)
        {
            ValidationHelper.IsUtcDateTime(startTime, null);
            ValidationHelper.IsUtcDateTime(endTime, null);
            ValidationHelper.IsGreaterOrEqualThan(endTime, startTime, null);

            // Keeps the source series next to its valid samples within the window, so later steps
            // can still reach the series itself.
            return new TimeSeriesDataSamples<double>(timeseries, timeseries.GetValidDataSamples(startTime, endTime));
        }

        private static DateTime GetEventEndTimeWithSettleTime(RainSetting rainSetting, DateTime rainEventEndTime)
        {
            // With no setting the end time is returned unchanged. Otherwise SettleTime is added,
            // e.g. an end at 10:00 with a 2h settle time gives 12:00.
            return rainSetting != null ? rainEventEndTime.Add(rainSetting.SettleTime) : rainEventEndTime;
        }

        /// <summary>
        /// Merges only neighbours in list order whose boundaries meet exactly. For example, [A,B],
        /// [B,C], [D,E] becomes [A,C], [D,E]. An empty list returns an empty list.
        /// </summary>
        private static List<InfluxPeriodInterval> JoinIntervals(List<InfluxPeriodInterval> intervals)
        {
            var joinedIntervals = new List<InfluxPeriodInterval>();

            if (intervals.Count == 0)
            {
                return joinedIntervals;
            }

            var currentInterval = intervals[0];

            for (var i = 1; i < intervals.Count; i++)
            {
                var nextInterval = intervals[i];

                // Exact equality is required, so any gap or overlap, however small, starts a new
                // joined interval.
                if (currentInterval.EndTime == nextInterval.StartTime)
                {
                    currentInterval = new InfluxPeriodInterval(currentInterval.StartTime, nextInterval.EndTime);
                }
                else
                {
                    joinedIntervals.Add(currentInterval);
                    currentInterval = nextInterval;
                }
            }

            // The loop adds an interval only when a break follows it, so the last run is added
            // here.
            joinedIntervals.Add(currentInterval);

            return joinedIntervals;
        }

    }
}
