namespace FendaVia.Influx.WebApi.Public
{
    using FendaVia.Influx.Indicators;
    using System.Runtime.Serialization;

    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class ApiInstantIndicatorValue
    {
        /// <summary>
        /// The indicator tag comes from the caller, not from the value. One indicator can produce
        /// several rows told apart by Name.
        /// </summary>
        public ApiInstantIndicatorValue(string indicatorTagName, DoubleNamedValue value)
        {
            this.Indicator = indicatorTagName;
            this.Name = value.Name;
            // A null value is kept as null.
            this.Value = value.Value;
        }

        /// <summary>
        /// Gets the indicator name
        /// </summary>
        [DataMember]
        public string Indicator { get; private set; }

        /// <summary>
        /// Gets the name of the value
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the numeric value associated with the entity and the indicator
        /// </summary>
        [DataMember]
        public double? Value { get; private set; }
    }
}
