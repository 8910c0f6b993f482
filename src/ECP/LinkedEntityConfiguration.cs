/*
 * Carries the ECP results for one entity linked to the main entity of a view. It is keyed by the
 * linked entity's id, which is set once in the constructor. Caller-set members hold linear
 * production, ECPP and ECPM series, rainfall against volume, surface, regression, coefficient and
 * unit symbols.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.ECP
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class LinkedEntityConfiguration
    {
        /// <summary>
        /// The entity must be non-null, and only its id is kept.
        /// </summary>
        public LinkedEntityConfiguration(IEntityBase entity)
        {
            EntityId = entity.Id;
        }

        /// <summary>
        /// The id is get-only, so it stays tied to the entity given at construction.
        /// </summary>
        [DataMember]
        public Guid EntityId { get; }

        /// <summary>
        /// Linear production appears only on linked entities, not on the main entity configuration.
        /// </summary>
        [DataMember]
        public ECPResult<ClientInstantValue> LinearProduction { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> EcppSamples { get; set; }

        [DataMember]
        public ECPResult<ClientInstantValue> EcpmSamples { get; set; }

        /// <summary>
        /// This is the same two-dimensional rainfall data as the main entity carries.
        /// </summary>
        [DataMember]
        public ECPResult<ClientVector2DDataSample> RainfallPerOverVolumeSamples { get; set; }

        /// <summary>
        /// A null value means no surface was supplied.
        /// </summary>
        [DataMember]
        public double? ActiveSurface { get; set; }

        [DataMember]
        public LinearRegression LinearRegression { get; set; }

        /// <summary>
        /// Unlike the main entity, a linked entity has no rain accumulation or daily volume values.
        /// </summary>
        [DataMember]
        public ClientFormattedDoubleValue WaterproofingCoefficient { get; set; }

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
