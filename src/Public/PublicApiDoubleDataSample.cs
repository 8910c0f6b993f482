/*
 * Public double sample that adds a nullable Value to ApiDataSample, filled only when the source
 * sample holds a value.
 */
namespace FendaVia.Influx.WebApi.Public
{
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Client;
    using System.Runtime.Serialization;

    [DataContract(Namespace = PublicDataController.DataContractNamespace)]
    public class PublicApiDoubleDataSample : ApiDataSample
    {
        public PublicApiDoubleDataSample(DataSample<double> dataSample) : base(dataSample)
        {
            // A missing sample keeps Value null, while Time and IsValid still come from the base
            // constructor.
            if (dataSample.IsNotMissing())
            {
                this.Value = dataSample.Value;
            }

        }

        public PublicApiDoubleDataSample(ClientDoubleDataSample dataSample) : base(dataSample)
        {
            // Any validity other than MissingOrInvalid carries a value, which is unwrapped from
            // the nullable.
            if (dataSample.Validity != ClientDataSampleValidity.MissingOrInvalid)
            {
                this.Value = dataSample.Value.Value;
            }
        }

        [DataMember]
        public double? Value { get; set; }
    }
}
