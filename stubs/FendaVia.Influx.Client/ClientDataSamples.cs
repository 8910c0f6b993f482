// Stand-in for the platform's client sample DTOs (samples, validity, status, comments, per-series results).
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public enum ClientDataSampleValidity
    {
        Unknown,
        Valid,
        MissingOrInvalid
    }

    public enum ClientDataSampleStatus
    {
        Raw,
        Reconstructed,
        Estimated,
        User
    }

    public class ClientDataSample
    {
        protected ClientDataSample(DataSample sample)
        {
            this.Time = sample.Time;
            this.Validity = sample.IsMissing || !sample.IsValid ? ClientDataSampleValidity.MissingOrInvalid : ClientDataSampleValidity.Valid;
        }

        [JsonProperty]
        public DateTime Time { get; private set; }

        [JsonProperty]
        public ClientDataSampleValidity Validity { get; private set; }
    }

    public class ClientDoubleDataSample : ClientDataSample
    {
        public ClientDoubleDataSample(DataSample<double> sample, Quantity quantity)
            : this(sample, Format(sample, quantity))
        {
        }

        internal ClientDoubleDataSample(DataSample<double> sample, ClientFormattedDoubleValue value)
            : base(sample)
        {
            this.ArrivalTime = sample.UpdatedTime;
            this.Value = value;
        }

        [JsonProperty]
        public DateTime ArrivalTime { get; private set; }

        [JsonProperty]
        public ClientFormattedDoubleValue Value { get; private set; }

        private static ClientFormattedDoubleValue Format(DataSample<double> sample, Quantity quantity)
        {
            if (sample.IsMissing)
            {
                return ClientFormattedDoubleValue.CreateEmpty();
            }

            return ClientFormattedDoubleValue.Create(sample.Value, quantity);
        }
    }

    public class ClientDoubleDataSampleResult
    {
        public ClientDoubleDataSampleResult(ClientTimeSeriesInformation info, IEnumerable<ClientDoubleDataSample> data)
        {
            this.TimeSeriesInformation = info;
            this.Data = data?.ToArray() ?? Array.Empty<ClientDoubleDataSample>();
        }

        public ClientTimeSeriesInformation TimeSeriesInformation { get; set; }

        public IEnumerable<ClientDoubleDataSample> Data { get; set; }
    }

    public class ClientDataSamplesComment
    {
        public ClientDataSamplesComment()
        {
        }

        public ClientDataSamplesComment(DataSamplesComment dataSamplesComment)
        {
            this.Comment = dataSamplesComment.Comment;
            this.UpdatedDateTime = dataSamplesComment.UpdatedDateTime;
        }

        public string Comment { get; set; }

        public DateTime? UpdatedDateTime { get; set; }
    }

    public class ClientDataSampleQuery
    {
        public ClientDataSampleQuery(DateTime start, DateTime end, DateTime queryTime)
        {
            this.Start = start;
            this.End = end;
            this.QueryTime = queryTime;
        }

        public DateTime Start { get; }

        public DateTime End { get; }

        public DateTime QueryTime { get; }

        public AggregationFunction Aggregation { get; set; }

        public TimeSpan? AggregationPeriod { get; set; }
    }
}
