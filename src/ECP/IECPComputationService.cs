/*
 * Computes volume figures over period intervals: the difference between added and subtracted
 * volume samples, and an infiltration factor that also takes the network length. It also builds
 * two-dimensional samples from those volumes together with rain samples, rain periods and a rain
 * setting.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.ECP
{
    public interface IECPComputationService
    {
        IEnumerable<DataSample<double>> ComputeVolumeDifference(InfluxPeriodInterval[] intervals, IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract);

        double ComputeAreaLinearInfiltrationFactor(InfluxPeriodInterval[] intervals, IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract, double networkLength);

        IEnumerable<DataSample<Vector2D>> ComputeRainPerOverVolume(IEnumerable<DataSample<double>> volumesToAdd, IEnumerable<DataSample<double>> volumesToSubstract, IEnumerable<DataSample<double>> rainSamples, IEnumerable<InfluxPeriodInterval> rainPeriods, RainSetting rainSetting);
    }
}
