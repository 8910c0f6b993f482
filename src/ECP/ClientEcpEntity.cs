using FendaVia.Em2s;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi.ECP
{
    /// <summary>
    /// Consolidated client ECP class with sewer/collection system info
    /// </summary>
    public class ClientEcpEntity : IClientEcpEntity
    {
        private readonly IEntityBase entity;

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="sewageSystem">Sewage system found to which entity properties are added</param>
        public ClientEcpEntity(CollectionSewageSystem sewageSystem)
        {
            // The wrapped node supplies Name; it is the sewage system here, so the row and its
            // SewageSystem column name the same node.
            entity = sewageSystem;
            // Numeric values are stored as text formatted with the current culture, so the CSV
            // shows them as ToString produced them.
            NetworkLength = sewageSystem.NetworkLength.ToString();
            // Null when the node has no parent; the Parent column is then left without a value.
            Parent = sewageSystem.Parent?.Name;
            Surface = sewageSystem.Surface.ToString();
            EquivalentInhabitants = sewageSystem.EquivalentInhabitants.ToString();
            SewageSystem = sewageSystem;
            var upstreamNodeNames = new List<string>();
            var downstreamNodeNames = new List<string>();

            // Flow-area properties are optional; without them both neighbour lists stay empty and
            // ImperviousSurface stays null.
            var steadyFlowAreaProperties = sewageSystem.GetAttachedProperty<SteadyFlowAreaProperties>();
            if (steadyFlowAreaProperties != null)
            {
                // A null Sub or Add collection yields an empty list rather than an exception, so
                // the exporter's string.Join always receives a non-null sequence.
                upstreamNodeNames.AddRange(steadyFlowAreaProperties.SteadyFlowDiagModelSub?.Select(e => e.Name) ?? Enumerable.Empty<string>());
                downstreamNodeNames.AddRange(steadyFlowAreaProperties.SteadyFlowDiagModelAdd?.Select(e => e.Name) ?? Enumerable.Empty<string>());
                ImperviousSurface = steadyFlowAreaProperties.ImperviousSurface;
            }

            // Both lists are always assigned, even when empty, so callers never see null here.
            UpstreamCollectionSystems = upstreamNodeNames;
            DownstreamCollectionSystems = downstreamNodeNames;
        }

        /// <summary>
        /// constructor
        /// </summary>
        public ClientEcpEntity(CollectionSystem collectSystem, CollectionSewageSystem sewageSystem)
        {
            // The row describes the collection system, while SewageSystem records the sewage
            // system it belongs to, which may be a different node.
            entity = collectSystem;
            NetworkLength = collectSystem.NetworkLength.ToString();
            Parent = collectSystem.Parent?.Name;
            Surface = collectSystem.Surface.ToString();
            EquivalentInhabitants = collectSystem.EquivalentInhabitants.ToString();
            // Stored as given; if null, the exporter writes an empty SewageSystem column.
            SewageSystem = sewageSystem;
            var upstreamNodeNames = new List<string>();
            var downstreamNodeNames = new List<string>();

            // Same optional lookup as the other constructor, but read from the collection system
            // rather than the sewage system.
            var steadyFlowAreaProperties = collectSystem.GetAttachedProperty<SteadyFlowAreaProperties>();

            if (steadyFlowAreaProperties != null)
            {
                upstreamNodeNames.AddRange(steadyFlowAreaProperties.SteadyFlowDiagModelSub?.Select(e => e.Name) ?? Enumerable.Empty<string>());
                downstreamNodeNames.AddRange(steadyFlowAreaProperties.SteadyFlowDiagModelAdd?.Select(e => e.Name) ?? Enumerable.Empty<string>());
                ImperviousSurface = steadyFlowAreaProperties.ImperviousSurface;
            }

            UpstreamCollectionSystems = upstreamNodeNames;
            DownstreamCollectionSystems = downstreamNodeNames;
        }

        public CollectionSewageSystem SewageSystem { get; set; }

        public IEnumerable<string> UpstreamCollectionSystems { get; set; }

        public IEnumerable<string> DownstreamCollectionSystems { get; set; }

        /// <summary>
        /// Entity name
        /// </summary>
        public string Name => entity.Name;

        /// <summary>
        /// Entity surface
        /// </summary>
        public string Surface { get; set; }

        /// <summary>
        /// Parent name
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Network length of the catchment area in kilometers
        /// </summary>
        public string NetworkLength { get; set; }

        #region metrics

        /// <summary>
        /// Ratio Used to evaluate validity of the simulation
        /// </summary>
        public string ValidTotalVolumeRatio { get; set; }

        /// <summary>
        /// Total volume of the catchment area during dry weather flow in m³/day
        /// </summary>
        public string AreaInstantTotalVolume { get; set; }

        /// <summary>
        /// Equivalent number of inhabitants computed from COD load of industrial activities
        /// </summary>
        public string EquivalentInhabitants { get; set; }

        /// <summary>
        /// Theoretical equivalent number of inhabitants compared to the simulated flow <see cref="AreaInstantTotalVolume"/>
        /// </summary>
        public double? TheoreticalPopulationEquivalent { get; set; }

        /// <summary>
        /// Wastewater volume of the catchment area during dry weather flow in m³/day
        /// </summary>
        public string AreaInstantWasteWaterVolume { get; set; }

        /// <summary>
        /// Ratio of waste water
        /// </summary>
        public string WastWaterVolumeRatio { get; set; }

        /// <summary>
        /// Rain precipitation intensity of the catchment area  in µm. Mirrors computational model's <see cref="SteadyFlowAreaProperties.RainyAccumulation"/>
        /// </summary>
        public string RainAccumulationArea { get; set; }

        /// <summary>
        /// Parasitic clear water volume of the catchment area during dry weather flow in  m³/day
        /// </summary>
        public string AreaInstantECPVolume { get; set; }

        /// <summary>
        /// Ratio of equivalent parasitic rain
        /// </summary>
        public string ParasiticClearWaterVolumeRatio { get; set; }

        /// <summary>
        /// Linear infiltration factor used for the spatialisation of the infiltration
        /// </summary>
        public string LinearInfiltrationFactor { get; set; }

        /// <summary>
        /// Rainfall clear water volume of the catchment area   in   m³/day
        /// </summary>
        public string AreaInstantECPMVolume { get; set; }

        /// <summary>
        /// Ratio of meteoric clear water
        /// </summary>
        public string MeteoricClearWaterVolumeRatio { get; set; }

        /// <summary>
        /// Area of the catchment considered as active
        /// </summary>
        public double? ActiveSurface { get; set; }

        /// <summary>
        /// Waterproofing coefficient at the entity level
        /// </summary>
        public string WaterproofingCoefficient { get; set; }

        /// <summary>
        /// Correlation coefficient at the entity level
        /// </summary>
        public string CorrelationCoefficient { get; set; }

        /// <summary>
        /// Impervious surface of the catchment area  inside the similation
        /// </summary>
        public double? ImperviousSurface { get; set; }

        #endregion metrics
    }
}
