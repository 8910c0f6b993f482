/*
 * Abstract base for public data samples, taking time and validity from either a server DataSample
 * or a ClientDataSample.
 */
namespace FendaVia.Influx.WebApi.Public
{
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Client;
    using System;
    using System.Runtime.Serialization;

    [DataContract(Name = "DataSample", Namespace = PublicDataController.DataContractNamespace)]
    public abstract class ApiDataSample
    {
        protected ApiDataSample(DataSample dataSample)
        {
            this.Time = dataSample.Time;
            this.IsValid = dataSample.IsValid;
        }

        protected ApiDataSample(ClientDataSample dataSample)
        {
            this.Time = dataSample.Time;
            // Only the Valid state counts; any other ClientDataSampleValidity value maps to
            // IsValid being false.
            this.IsValid = dataSample.Validity == ClientDataSampleValidity.Valid;
        }

        [DataMember]
        public DateTime Time { get; private set; }

        [DataMember]
        public bool IsValid { get; private set; }
    }
}
