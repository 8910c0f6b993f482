/*
 * Exposes a POST endpoint at api/cart/datasources that receives an entity id plus an array of data
 * sources and returns them with missing entity links filled in. UpdateDataSources checks the body,
 * then passes each data source through UpdateDataSource, which switches on the type name string.
 * For the three known names it casts to the concrete class and edits that same object in place.
 * Other types are returned untouched. Any exception during the pass is logged and becomes a 400
 * response.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FendaVia.Influx.Client;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Application.Web.API;
using System;
using System.Linq;
using FendaVia.Influx.Em2sExtensions.DataSources;

namespace FendaVia.Influx.WebApi.Cart
{
    [Route("api/cart")]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class ChartCartController : ControllerBase
    {
        /// <summary>
        /// These strings are matched case-sensitively against DataSourceTypeName, so a name
        /// differing in any character falls to the default branch and is left unchanged.
        /// </summary>
        private const string ScalarIndicatorDataSourceTypeName = "ScalarIndicatorDataSource";
        private const string UDScalarTimeSeriesDataSourceTypeName = "UDScalarTimeSeriesDataSource";
        private const string ScalarTimeSeriesIntervalDataSourceTypeName = "ScalarTimeSeriesIntervalDataSource";
        private readonly ILogger<ChartCartController> logger;

        public ChartCartController(ILogger<ChartCartController> logger)
        {
            this.logger = logger;
        }

        [HttpPost("datasources")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(400)]
        public ActionResult<DataSource[]> UpdateDataSources([FromBody] ChartCartQuery query)
        {
            // A missing body or a missing data source array yields 400 carrying the current model
            // state.
            if (query == null || query.DataSources == null)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // ToArray forces the whole pass inside the try block, so a failing cast surfaces
                // here and not later during serialization. If the body had no entityId,
                // query.EntityId is Guid.Empty and that value is what gets written.
                DataSource[] updateDataSources = query.DataSources.SelectNonNull(dataSource => UpdateDataSource(dataSource, query.EntityId)).ToArray();
                return Ok(updateDataSources);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An exception occured when trying to convert the data sources : ");
                return BadRequest("An error occured when converting the data sources"); ;
            }
        }

        private DataSource UpdateDataSource(DataSource dataSource, Guid entityId)
        {
            // Each cast assumes the type name matches the runtime class; a mismatch throws
            // InvalidCastException, which the caller turns into a 400 response.
            switch (dataSource.DataSourceTypeName)
            {
                case ScalarIndicatorDataSourceTypeName:
                    var scalarIndicatorDataSource = (ScalarIndicatorDataSource)dataSource;
                    // The id is filled only when it is null or empty and the source also has no
                    // time series id. For example, a null IndicatorEntityId with an empty
                    // TimeSeriesId takes the query's entity id, while a non-empty TimeSeriesId
                    // keeps the null.
                    if (scalarIndicatorDataSource.IndicatorEntityId == null || scalarIndicatorDataSource.IndicatorEntityId == Guid.Empty)
                    {
                        if (scalarIndicatorDataSource.TimeSeriesId == Guid.Empty)
                        {
                            scalarIndicatorDataSource.IndicatorEntityId = entityId;
                        }
                    }
                    break;
                case UDScalarTimeSeriesDataSourceTypeName:
                    var udScalarTimeSeriesDataSource = (UDScalarTimeSeriesDataSource)dataSource;
                    if (udScalarTimeSeriesDataSource.EntityId == null || udScalarTimeSeriesDataSource.EntityId == Guid.Empty)
                    {
                        if (udScalarTimeSeriesDataSource.TimeSeriesId == Guid.Empty)
                        {
                            udScalarTimeSeriesDataSource.EntityId = entityId;
                        }
                    }
                    break;
                case ScalarTimeSeriesIntervalDataSourceTypeName:
                    var scalarTimeSeriesIntervalDataSource = (ScalarTimeSeriesIntervalDataSource)dataSource;
                    if (scalarTimeSeriesIntervalDataSource.EntityId == null || scalarTimeSeriesIntervalDataSource.EntityId == Guid.Empty)
                    {
                        if (scalarTimeSeriesIntervalDataSource.TimeSeriesId == Guid.Empty)
                        {
                            scalarTimeSeriesIntervalDataSource.EntityId = entityId;
                        }
                    }
                    break;
                default:
                    break;
            }

            return dataSource;
        }
    }
}
