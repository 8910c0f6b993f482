using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Time Series and data sample edit
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class DataEditTimeSeries
    {

        /// <summary>
        /// Base Constructor
        /// </summary>
        /// <param name="timeSeries">Time Series</param>
        /// <param name="dataSamples">Data samples. Maybe null</param>
        /// <param name="comments">Comments, if required. Maybe null.</param>
        public DataEditTimeSeries(ScalarTimeSeries timeSeries, IEnumerable<DataSample<double>> dataSamples, DataSamplesComments comments)
            :this(new ClientTimeSeriesInformation(timeSeries))
        {
            // A null sample set becomes an empty array, so DataSamples is never null after this
            // constructor.
            DataSamples = dataSamples?.Select(d => new DataEditSample(d,timeSeries.Quantity)).ToArray()??new DataEditSample[]{};

            if (comments != null && comments.Times.Any())
            {
                foreach (DataSamplesCommentTime comment in comments.Times)
                {
                    if (comment.Comments.Any())
                    {
                        // Comments whose time matches no sample are skipped; if several samples
                        // share a time, only the first gets the comment.
                        DataEditSample dataEditSample = DataSamples.FirstOrDefault(sample => sample.Time == comment.Time);
                        if(dataEditSample==null) continue;
                        // Among several comments for the same time, only the one with the latest
                        // UpdatedDateTime is kept; if two share that time, which one wins depends
                        // on OrderByDescending keeping the original order.
                        DataSamplesComment latestCommentForTimePoint = comment.Comments.OrderByDescending(k => k.UpdatedDateTime).First();
                        dataEditSample.Comments = new ClientDataSamplesComment(latestCommentForTimePoint);
                    }
                }
            }

            // Samples built from stored data are editable, unlike those built from a client
            // result.
            Readonly = false;
        }

        /// <summary>
        /// Base constructor
        /// </summary>
        /// <param name="clientResult">Client time series result</param>
        public DataEditTimeSeries(ClientDoubleDataSampleResult clientResult)
            : this(clientResult.TimeSeriesInformation)
        {
            DataSamples = clientResult.Data.Select(d => new DataEditSample(d)).ToArray();
            // Client results are read-only; Readonly has no DataMember, so this flag is not
            // serialized.
            Readonly = true;
        }

        /// <summary>
        /// Base constructor
        /// </summary>
        /// <param name="timeSeries">Time series information</param>
        public DataEditTimeSeries(ClientTimeSeriesInformation timeSeries)
        {
            // The chaining constructors set TimeSeriesInformation only here, because its setter is
            // private.
            TimeSeriesInformation = timeSeries;
        }

        /// <summary>
        /// Time series information
        /// </summary>
        [DataMember]
        public ClientTimeSeriesInformation TimeSeriesInformation { get; private set; }

        /// <summary>
        /// Time series data samples
        /// </summary>
        [DataMember]
        public DataEditSample[] DataSamples { get; set; }

        /// <summary>
        /// If these data is readonly
        /// </summary>
        public bool Readonly { get; set; }
    }
}
