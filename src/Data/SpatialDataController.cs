/*
 * Serves raster spatial data over HTTP under api/spatialdata. The POST endpoint builds a data
 * source context from the query's application context, evaluates each spatial time series source
 * against it, and returns one raster result per source. The GET endpoints use the WMS raster layer
 * service instead. One returns raster data for a layer at a given time, paired with the layer's
 * time series description from the entity store; the other returns a cached image's bytes by name.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities.Naming;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.WorkUnits.Production;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.Spatial.Geometry;
using FendaVia.Influx.Tags.Serialization;
using FendaVia.Influx.WebApi.Data.Model;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Application.Web.API;
using Lordetro.Em2s.Hierarchy;

namespace FendaVia.Influx.WebApi.Data
{
    [Route("api/spatialdata")]
    [ApiExplorerSettings(GroupName="UrbanDrainage")]
    public class SpatialDataController : ControllerBase
    {
        readonly IExecutionEntityStore entityStore;
        readonly ISpatialWmsRasterLayerService spatialWmsRasterLayerService;
        readonly DataSourceContextFactory dataSourceContextFactory;

        public SpatialDataController(IExecutionEntityStore entityStore,
            ISpatialWmsRasterLayerService spatialWmsRasterLayerService, DataSourceContextFactory dataSourceContextFactory)
        {
            this.entityStore = entityStore;
            this.spatialWmsRasterLayerService = spatialWmsRasterLayerService;
            this.dataSourceContextFactory = dataSourceContextFactory;
        }
        
        [HttpPost]
        [Route("datasamples")]
        public SpatialDataSampleResult[] GetSpatialRasterValues([FromBody] DataQuery<DataSourceIntervalQuery, SpatialTimeSeriesDataSource> query)
        {
            // The query is checked before its ApplicationContext is read, which would otherwise
            // dereference null.
            WebServiceValidationHelper.IsNotNull(query, nameof(query));

            var datasourceContext = query.ApplicationContext.ConvertToDataSourceContext(this.dataSourceContextFactory);
            // Results keep the order of DataSources. Select runs lazily inside ToArray, so a null
            // source throws InvalidOperationException and no result is returned for the request.
            return query.DataSources.Select(ds =>
            {
                if (ds == null)
                {
                    throw new InvalidOperationException(WepApiResources.InvalidDataSource);
                }

                // Every source reads with the same context and the same interval query.
                var rasterData = ds.GetData(datasourceContext, query.Query);
                return new SpatialDataSampleResult(new ClientTimeSeriesInformation(rasterData.TimeSeries), rasterData);
            }).ToArray();
        }
        
        [HttpGet]
        [Route("cachedata/samples")]
        public SpatialDataSampleResult GetSpatialDoubleDataUsingCache(string id, string currentTime)
        {
            // Both parameters go through the validation helper before any service is called.
            var rasterLayerId = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
            var time = WebServiceValidationHelper.ParseDateTime(currentTime, nameof(currentTime));
            // The raster data comes from the layer service, while the time series description
            // below comes from the entity store under the same id.
            var rasterData = this.spatialWmsRasterLayerService.GetRasterData(rasterLayerId, time);

            var rasterLayer = this.entityStore.GetEntity<SpatialWmsRasterLayer>(rasterLayerId);
            return new SpatialDataSampleResult(new ClientTimeSeriesInformation(rasterLayer.SpatialTimeSeries), rasterData);
        }
        
        [HttpGet]
        [Route("cachedata/images/{imageName}")]
        public byte[] GetSpatialDoubleCachedImage(string imageName)
        {
            // A null, empty or whitespace name is rejected before the service is asked for
            // content.
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(imageName, nameof(imageName));
            return this.spatialWmsRasterLayerService.GetImageContent(imageName);
        }
    }
}
