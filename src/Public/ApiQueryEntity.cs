namespace FendaVia.Influx.WebApi.Public
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Can be used to post a query for entities timeseries and indicators values
    /// </summary>
    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class ApiQueryEntity
    {

        /// <summary>
        /// Gets or sets tag name...
        /// </summary>
        [DataMember]
        public string EntityTagName {get;set;}

        /// <summary>
        /// Gets or sets TimeSeries associated with the entity
        /// </summary>
        [DataMember]
        public ApiQueryEntityTimeSeries[] TimeSeries
        {
            get;
            set;
        }

        /// <summary>
        /// Indicator names are looked up against the entity's type. Null means no indicators are
        /// queried.
        /// </summary>
        [DataMember]
        public string[] Indicators
        {
            get;
            set;
        }
    }

    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class ApiQueryEntityTimeSeries
    {
        /// <summary>
        /// Property name of the series on the entity. It is also returned as the TagName of the
        /// result.
        /// </summary>
        [DataMember]
        public string TimeSeriesName
        {
            get;
            set;
        }

        /// <summary>
        /// Sum, Min, Max or Avg, in any case. Null or blank means Last, and any other value fails
        /// the request.
        /// </summary>
        [DataMember]
        public string Aggregation
        {
            get;
            set;
        }
    }
}
