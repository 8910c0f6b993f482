namespace FendaVia.Influx.WebApi.Public
{
    using FendaVia.Em2s;
    using FendaVia.Em2s.TimeSeries;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity description
    /// </summary>
    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class ApiEntity
    {
        /// <summary>
        /// Only name, description and mnemonic are copied. TimeSeries and Indicators stay null
        /// until the controller fills them, and stay null when nothing was returned.
        /// </summary>
        public ApiEntity(IEntityBase entity)
        {
            this.Name = entity.Name;
            this.Description = entity.Description;
            // The mnemonic is the same tag the public API uses to look the entity up.
            this.TagName = entity.Mnemonic;
        }

        /// <summary>
        /// Gets or sets the entity name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the entity description
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets tag name...
        /// </summary>
        [DataMember]
        public string TagName { get; set; }

        /// <summary>
        /// Gets or sets TimeSeries associated with the entity
        /// </summary>
        [DataMember]
        public ApiTimeSeries[] TimeSeries { get; set; }

        /// <summary>
        /// Gets or sets the indicators values for the entity
        /// </summary>
        [DataMember]
        public ApiInstantIndicatorValue[] Indicators { get; set; }
    }
}
