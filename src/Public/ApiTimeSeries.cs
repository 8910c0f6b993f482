namespace FendaVia.Influx.WebApi.Public
{
    using System.Runtime.Serialization;
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Indicators;

    /// <summary>
    /// TimeSeries api object
    /// </summary>
    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class ApiTimeSeries
    {
        /// <summary>
        /// The tag name is supplied by the caller. The entities endpoint passes the requested
        /// property name.
        /// </summary>
        public ApiTimeSeries(ScalarTimeSeries timeSeries, string tagName, PublicApiDoubleDataSample[] data)
        {
            this.Name = timeSeries.Name;
            this.Description = timeSeries.Description;
            this.TagName = tagName;
            this.Data = data;
        }

        /// <summary>
        /// For indicators, the indicator name serves as both Name and TagName, and Description
        /// stays null.
        /// </summary>
        public ApiTimeSeries(ScalarIndicator indicator, PublicApiDoubleDataSample[] data)
        {
            this.Name = indicator.Name;
            this.TagName = indicator.Name;
            this.Data = data;
        }

        /// <summary>
        /// Gets or sets the time series name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the time series description
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string TagName { get; set; }

        /// <summary>
        /// Gets or sets the time series data values
        /// </summary>
        [DataMember]
        public PublicApiDoubleDataSample[] Data { get; set; }
    }
}
