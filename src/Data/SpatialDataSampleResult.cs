using System.Runtime.Serialization;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Data
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class SpatialDataSampleResult
    {
        /// <summary>
        /// Pairs a raster result with information on the time series it came from. Both members are
        /// serialized under the shared web contract namespace.
        /// </summary>
        public SpatialDataSampleResult(ClientTimeSeriesInformation timeSeriesInformation, RasterImageResult data)
        {
            this.TimeSeriesInformation = timeSeriesInformation;
            this.RasterData = data;
        }

        /// <summary>
        /// Gets or sets the time series.
        /// </summary>
        [DataMember]
        public ClientTimeSeriesInformation TimeSeriesInformation { get; set; }
        
        /// <summary>
        /// Gets or sets the raster data.
        /// </summary>
        [DataMember]
        public RasterImageResult RasterData { get; set; }
    }
}
