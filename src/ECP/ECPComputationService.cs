/*
 * Turns volume and rain sample series into per-interval volume differences, a daily per-length
 * infiltration factor, and rainfall/overvolume pairs for each rain period. Every sum uses the
 * half-open window [StartTime, EndTime) and leaves out samples that fail IsValidAndNotMissing.
 * Rainfall is summed over the rain period itself, while the volumes are summed over that period
 * with its end pushed later by the settle time.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi.ECP;

public class ECPComputationService : IECPComputationService
{
    private readonly ILogger<ECPComputationService> logger;

    public ECPComputationService(ILogger<ECPComputationService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Lazily yields one sample per interval, in input order, stamped at the interval start. The
    /// source sequences are scanned again for each interval. An interval with no valid samples
    /// yields 0 − 0 = 0 rather than being skipped.
    /// </summary>
    public IEnumerable<DataSample<double>> ComputeVolumeDifference(InfluxPeriodInterval[] intervals,
        IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract)
    {
        foreach (var interval in intervals)
        {
            double added = GroupSamplesByInterval(interval, volumesToAdd);
            double substracted = GroupSamplesByInterval(interval, volumesToSubstract);

            double difference = added - substracted;

            yield return DataSampleHelper.CreateRaw(interval.StartTime, difference);
        }
    }

    public double ComputeAreaLinearInfiltrationFactor(InfluxPeriodInterval[] intervals, 
        IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract, double networkLength)
    {
        // Returns 0 for a zero length, no intervals, or a total span under one day. For example,
        // intervals of 12 h and 24 h give 1.5 days, and with a total difference of 300 and a
        // length of 100 the result is 300 / 1.5 / 100 = 2.
        if (networkLength == 0 || intervals.Length == 0)
        {
            return 0d;
        }
        
        var totalPeriodDays = intervals.Sum(interval => (interval.EndTime - interval.StartTime).TotalDays);
        
        if (totalPeriodDays < 1)
        {
            return 0;
        }
            
        var totalDifference = ComputeVolumeDifference(intervals, volumesToAdd, volumesToSubstract).Where(sample => sample.IsValidAndNotMissing()).Sum(sample => sample.Value);

        return (totalDifference / totalPeriodDays / networkLength);
    }

    /// <summary>
    /// A rain period is logged and skipped when it has no rain samples, or when neither volume
    /// series has samples in its extended window. Each yielded vector holds rainfall as X and
    /// overvolume as Y, stamped at the rain period start.
    /// </summary>
    public IEnumerable<DataSample<Vector2D>> ComputeRainPerOverVolume(
        IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract,
        IEnumerable<DataSample<double>> rainSamples, IEnumerable<InfluxPeriodInterval> rainPeriods, RainSetting rainSetting)
    {
        foreach (var rainPeriod in rainPeriods)
        {
            var rainfall = ComputeRainfall(rainSamples, rainPeriod);

            if (!rainfall.HasValue)
            {
                logger.LogInformation("No rain samples has been found on period [{start};{end}]", rainPeriod.StartTime, rainPeriod.EndTime);
                continue;
            }
                
            var eventIntervalWithSettleTime = GetEventIntervalWithSettleTime(rainPeriod, rainSetting);
                
            var rainOverVolume = ComputeRainOverVolume(volumesToAdd, volumesToSubstract, eventIntervalWithSettleTime);

            if (!rainOverVolume.HasValue)
            {
                logger.LogInformation("No rain overvolume has been found on period [{start};{end}]", rainPeriod.StartTime, rainPeriod.EndTime);
                continue;
            }
                
            yield return DataSampleHelper.CreateRaw(rainPeriod.StartTime, new Vector2D(rainfall.Value, rainOverVolume.Value));
        }
    }

    private static double? ComputeRainfall(IEnumerable<DataSample<double>> rainSamples, InfluxPeriodInterval rainPeriod)
    {
        return SumSamplesIfAny(FilterOnPeriod(rainSamples, rainPeriod));
    }

    /// <summary>
    /// Null only when both windows are empty. With an add sum of 50 and a subtract sum of 20 the
    /// result is 30; with no add samples and a subtract sum of 20 it is −20.
    /// </summary>
    private static double? ComputeRainOverVolume(IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract, InfluxPeriodInterval rainPeriod)
    {
        var sumVolumeToAdd = SumSamplesIfAny(FilterOnPeriod(volumesToAdd, rainPeriod));
        var sumVolumeToSubstract = SumSamplesIfAny(FilterOnPeriod(volumesToSubstract, rainPeriod));

        double? rainOverVolume = null;

        if (sumVolumeToAdd.HasValue)
        {
            rainOverVolume = sumVolumeToAdd.Value;
        }

        if (sumVolumeToSubstract.HasValue)
        {
            rainOverVolume = rainOverVolume.HasValue ? rainOverVolume - sumVolumeToSubstract.Value : -sumVolumeToSubstract.Value;
        }
            
        return rainOverVolume;
    }

    private static IEnumerable<DataSample<double>> FilterOnPeriod(IEnumerable<DataSample<double>> inputSamples, InfluxPeriodInterval interval)
    {
        // A sample exactly at EndTime is excluded, so back-to-back intervals never count it twice.
        return inputSamples.Where(sample => sample.Time >= interval.StartTime && sample.Time < interval.EndTime);
    }

    /// <summary>
    /// Any() looks at all samples in the window, including invalid ones. A window holding only
    /// invalid samples therefore returns 0, not null, and its rain period is still reported.
    /// </summary>
    private static double? SumSamplesIfAny(IEnumerable<DataSample<double>> samples)
    {
        return samples.Any() ? samples.Where(sample => sample.IsValidAndNotMissing()).Sum(sample => sample.Value) : (double?)null;
    }

    /// <summary>
    /// Unlike SumSamplesIfAny, filters validity before the emptiness check and returns 0 instead of
    /// null.
    /// </summary>
    private static double GroupSamplesByInterval(InfluxPeriodInterval interval, IEnumerable<DataSample<double>> samples)
    {
        var filteredByInterval = samples.Where(sample => sample.IsValidAndNotMissing() && sample.Time >= interval.StartTime && sample.Time < interval.EndTime);

        var sum = 0d;
            
        if (filteredByInterval.Any())
        {
            sum = filteredByInterval.Sum(sample => sample.Value);
        }

        return sum;
    }
    
    private static InfluxPeriodInterval GetEventIntervalWithSettleTime(InfluxPeriodInterval interval, RainSetting rainSetting)
    {
        // With no setting, the interval is copied unchanged; otherwise only its end moves by
        // SettleTime.
        var endTime = rainSetting is null ? interval.EndTime : interval.EndTime.Add(rainSetting.SettleTime);
            
        return new InfluxPeriodInterval(interval.StartTime, endTime);
    }
}
