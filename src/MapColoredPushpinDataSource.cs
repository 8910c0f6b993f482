/*
 * Carries a pushpin coloring setup as a data contract: which time series and color model to use,
 * the scale bounds and kind, the sample type, the aggregation and period, and a scale and offset.
 * GetDataAsync sends a colored-pushpin query to the geography service, which produces the result.
 */
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.TimeSeries.MapLayers;
using FendaVia.Influx.Utils.Authentication;
using FendaVia.Influx.WebApi.Geography;
using FendaVia.Influx.WebApi.Geography.Services;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapColoredPushpinDataSource
    {
        [DataMember]
        public string TimeSeriesName { get; set; }
        [DataMember]
        public string ColorModelName { get; set; }
        [DataMember]
        public bool DiscreteScale { get; set; }
        [DataMember]
        public double Minimum { get; set; }
        [DataMember]
        public double Maximum { get; set; }
        [DataMember]
        public bool IsLogarithmic { get; set; }
        [DataMember]
        public DataSamplesTypes DataSamplesType { get; set; }
        [DataMember]
        public AggregationFunction Aggregation { get; set; }
        [DataMember]
        public TimeSpan AggregationPeriod { get; set; }
        [DataMember]
        public double DataScale { get; set; }
        [DataMember]
        public double DataOffset { get; set; }

        /// <summary>
        /// Passes the query, metadata types and cancellation token on unchanged and returns the
        /// service's task without awaiting it.
        /// </summary>
        public Task<MapColoredPushpinResult> GetDataAsync(MapColoredPushpinQuery query, IGeographyService geographyService, ReadOnlyCollection<TypeMetadataBase> metadataTypes
            , CancellationToken cancellationToken)
        {
            return geographyService.GetMapColoredPushpinResultAsync(query, metadataTypes, cancellationToken);
        }
    }
}
