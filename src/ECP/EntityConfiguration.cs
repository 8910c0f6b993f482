/*
 * Carries the ECP results for the main entity of a view. It is keyed by the entity's id, which is
 * fixed when the object is built. Every other member is filled in later by the caller: instant
 * samples and sample series for the ECPP, ECPM and waste kinds, rainfall data, a regression, a
 * surface, coefficients, daily volumes and unit symbols.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.ECP
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class EntityConfiguration
    {
        /// <summary>
        /// Only the id is read from the entity, so the entity must be non-null.
        /// </summary>
        public EntityConfiguration(IEntityBase entity)
        {
            EntityId = entity.Id;
        }

        /// <summary>
        /// There is no setter, so the id cannot be changed after construction.
        /// </summary>
        [DataMember]
        public Guid EntityId { get; }

        /// <summary>
        /// The three Instant properties each hold a single current value, while the Samples
        /// properties further down hold series of values of the same kinds.
        /// </summary>
        [DataMember]
        public ECPResult<ClientInstantValue> InstantEcppSample { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> InstantEcpmSample { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> InstantEcpWasteSample { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> EcppSamples { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> EcpmSamples { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> ECPWasteSamples { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> Rainfall { get; set; }

        /// <summary>
        /// Rainfall against overflow volume is stored as two-dimensional samples rather than
        /// instant values.
        /// </summary>
        [DataMember]
        public ECPResult<ClientVector2DDataSample> RainfallPerOverVolumeSamples { get; set; }

        /// <summary>
        /// The surface is nullable, so a missing surface is sent as null instead of zero.
        /// </summary>
        [DataMember]
        public double? ActiveSurface { get; set; }

        [DataMember] 
        public LinearRegression LinearRegression { get; set; }

        [DataMember]
        public ClientFormattedDoubleValue WaterproofingCoefficient { get; set; }

        [DataMember]
        public ClientFormattedDoubleValue RainAccumulation { get; set; }

        /// <summary>
        /// There is one formatted daily volume for each of the three ECP kinds used by the samples
        /// above.
        /// </summary>
        [DataMember]
        public ClientFormattedDoubleValue EcppDailyVolume { get; set; }

        [DataMember]
        public ClientFormattedDoubleValue EcpmDailyVolume { get; set; }

        [DataMember]
        public ClientFormattedDoubleValue EcpWasteDailyVolume { get; set; }

        /// <summary>
        /// VolumeQuantitySymbol
        /// </summary>
        [DataMember]
        public string VolumeQuantitySymbol { get; set; }

        /// <summary>
        /// PrecipitationQuantitySymbol
        /// </summary>
        [DataMember]
        public string PrecipitationQuantitySymbol { get; set; }

        /// <summary>
        /// PercentQuantitySymbol
        /// </summary>
        [DataMember]
        public string PercentQuantitySymbol { get; set; }

        /// <summary>
        /// InfiltrationDensityQuantitySymbol
        /// </summary>
        [DataMember]
        public string InfiltrationDensityQuantitySymbol { get; set; }
    }
}
