/*
 * Holds four groups of per-series samples and can cut them down to the samples whose times fall
 * inside given intervals. Filtering replaces the stored groups in place, so GetAllVolumes called
 * afterwards returns only the kept samples.
 */
using FendaVia.Em2s.Connectors.Ecp;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.WebApi.ECP;

internal class ECPComputeInformation
{
    public ECPComputeInformation(IEnumerable<TimeSeriesDataSamples<double>> ecpp, IEnumerable<TimeSeriesDataSamples<double>> ecpm, IEnumerable<TimeSeriesDataSamples<double>> ecpwaste,IEnumerable<TimeSeriesDataSamples<double>> rainOverVolume)
    {
        ECPMVolumes = ecpm;
        ECPPVolumes = ecpp;
        ECPWasteVolumes = ecpwaste;
        RainOverVolume = rainOverVolume;
    }

    public IEnumerable<TimeSeriesDataSamples<double>> ECPPVolumes { get; private set; }
    public IEnumerable<TimeSeriesDataSamples<double>> ECPMVolumes { get; private set; }
    public IEnumerable<TimeSeriesDataSamples<double>> ECPWasteVolumes { get; private set; }
    public IEnumerable<TimeSeriesDataSamples<double>> RainOverVolume { get; private set; }
    /// <summary>
    /// Concatenates only the three volume groups; RainOverVolume is left out.
    /// </summary>
    public IEnumerable<TimeSeriesDataSamples<double>> GetAllVolumes() => [.. ECPPVolumes, .. ECPMVolumes, .. ECPWasteVolumes];

    public void FilterSamplesOnValidIntervals(InfluxPeriodInterval[] validIntervals)
    {
        ECPPVolumes = FilterSamplesOnValidIntervals(ECPPVolumes, validIntervals);
        ECPMVolumes = FilterSamplesOnValidIntervals(ECPMVolumes, validIntervals);
        ECPWasteVolumes = FilterSamplesOnValidIntervals(ECPWasteVolumes, validIntervals);
        RainOverVolume = FilterSamplesOnValidIntervals(RainOverVolume, validIntervals);
    }

    /// <summary>
    /// Every input series is kept even when none of its samples survive, so the output has one
    /// entry per input series, in the same order.
    /// </summary>
    internal static TimeSeriesDataSamples<double>[] FilterSamplesOnValidIntervals(IEnumerable<TimeSeriesDataSamples<double>> timeseriesSamples, InfluxPeriodInterval[] validIntervals)
    {
        List<TimeSeriesDataSamples<double>> values = [];
        foreach (var ts in timeseriesSamples)
        {
            var valueSamples = ts.DataSamples
                    .Where(sample => validIntervals.Any(interval => interval.StartTime <= sample.Time && sample.Time < interval.EndTime)); 

            values.Add(new TimeSeriesDataSamples<double>(ts.TimeSeries,valueSamples));
        }
        return [.. values];
    }
}
