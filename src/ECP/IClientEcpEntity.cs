/*
 * Read-only client view of a sewage collection entity. It gives the sewage system entity, string
 * lists of upstream and downstream collection systems, and a set of measures. Most measures are
 * exposed as strings. Theoretical population equivalent, active surface and impervious surface are
 * nullable doubles and may be absent.
 */
using FendaVia.Influx.Entities;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.ECP
{
    public interface IClientEcpEntity
    {
        CollectionSewageSystem SewageSystem { get; }

        IEnumerable<string> UpstreamCollectionSystems { get; }

        IEnumerable<string> DownstreamCollectionSystems { get; }

        string Name { get; }
        string Surface { get; }
        string Parent { get; }
        string NetworkLength { get; }
        string ValidTotalVolumeRatio { get; }
        string AreaInstantTotalVolume { get; }
        string EquivalentInhabitants { get; }
        double? TheoreticalPopulationEquivalent { get; }
        string AreaInstantWasteWaterVolume { get; }
        string WastWaterVolumeRatio { get; }
        string RainAccumulationArea { get; }
        string AreaInstantECPVolume { get; }
        string ParasiticClearWaterVolumeRatio { get; }
        string LinearInfiltrationFactor { get; }
        string AreaInstantECPMVolume { get; }
        string MeteoricClearWaterVolumeRatio { get; }
        double? ActiveSurface { get; }
        string WaterproofingCoefficient { get; }
        string CorrelationCoefficient { get; }
        double? ImperviousSurface { get; }
    }
}
