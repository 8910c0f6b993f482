/*
 * Exposes administrative operations through pairs of start and wait endpoints: recomputing sourced
 * time series, recomputing events and exporting spatial data. Each start endpoint hands its work
 * as a delegate to a LongRunningOperationManager and returns the operation. The matching wait
 * endpoint takes that operation back in the body and waits on the same manager by Id. The managers
 * are static, one per kind of operation, because a controller instance lives for a single request
 * while the start and wait calls arrive separately. The configuration export goes through the
 * shared async file processor instead, and its handle is polled and downloaded through the file
 * rendering endpoints.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using FendaVia.Influx.Configuration.Export;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.Events;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Lordetro.Em2s.Application.Web.Authorization;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.AuthorizationModel;
using Lordetro.Em2s.Application.Web.Clients.Models;
using Lordetro.Em2s.Application.Web.UserSessions;
using System.Collections.Generic;
using System.Diagnostics;

namespace FendaVia.Influx.WebApi
{
	[Route("api/data-admin")]
	[NewtonsoftJsonConvention]
	[ApiExplorerSettings(GroupName = "UrbanDrainage")]
	public class DataAdminController : ControllerBase
	{
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Required by our framework")]
		private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

		private readonly IEventManager eventManager;
		private readonly IDataAdminService dataAdminService;
		private readonly IConfigurationExportManager configurationExportManager;
		private readonly ILogger<DataAdminController> logger;
		private readonly IAsyncFileProcessor asyncFileProcessor;

		/// <summary>
		/// Each wait endpoint looks up the Id in the same static manager that its start endpoint
		/// used.
		/// </summary>
		private static readonly LongRunningOperationManager ForceRecomputeEventsLongRunningManager = new LongRunningOperationManager(new LongRunningOperationManagerOptions
		{
			TraceSource = TraceSource,
		});

		private static readonly LongRunningOperationManager ForceRecomputeLongRunningManager = new LongRunningOperationManager(new LongRunningOperationManagerOptions
		{
			TraceSource = TraceSource,
		});

		private static readonly LongRunningOperationManager WaitExportSpatialDataLongRunningManager = new LongRunningOperationManager(new LongRunningOperationManagerOptions
		{
			TraceSource = TraceSource,
		});

		private static readonly LongRunningOperationManager WaitExportConfigurationsLongRunningManager = new LongRunningOperationManager(new LongRunningOperationManagerOptions
		{
			TraceSource = TraceSource,
		});

		public DataAdminController(IEventManager eventManager, 
			IDataAdminService dataAdminService, 
			IConfigurationExportManager configurationExportManager, 
			ILogger<DataAdminController>
				logger, 
			IAsyncFileProcessor asyncFileProcessor)
		{
			ValidationHelper.IsNotNull(eventManager, nameof(eventManager));
			ValidationHelper.IsNotNull(dataAdminService, nameof(dataAdminService));

			this.eventManager = eventManager;
			this.dataAdminService = dataAdminService;
			this.configurationExportManager = configurationExportManager;
			this.logger = logger;
			this.asyncFileProcessor = asyncFileProcessor;
		}

		/// <summary>
		/// Recomputes silos stock evolution and all outputs during the specified period.
		/// </summary>
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("forceRecompute")]
		public ActionResult<WebLongRunningOperation> ForceRecompute(string start, string end)
		{
			// Date parsing runs inside the delegate, so a malformed start or end fails when the
			// manager runs the operation, not before Execute is called; the response carries only
			// the operation descriptor.
			var operation = ForceRecomputeLongRunningManager.Execute(_ =>
			{
				var startTime = WebServiceValidationHelper.ParseDateTime(start, nameof(start));
				var endTime = WebServiceValidationHelper.ParseDateTime(end, nameof(end));

				dataAdminService.RecomputeSourcedTimeSeries(startTime, endTime);
			});
			return new WebLongRunningOperation(operation);
		}

		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("forceRecompute/wait")]
		public ActionResult<WebLongRunningOperationResults> WaitForceRecompute([FromBody] WebLongRunningOperation operation)
		{
			WebServiceValidationHelper.IsNotNull(operation, nameof(operation));
			// Wait takes the Id from the posted operation; a failed run has its exception message
			// logged before the results, including their state, are returned.
			var results = ForceRecomputeLongRunningManager.Wait(operation.Id);
			if (results.State == LongRunningOperationState.Failed)
			{
				logger.LogError(results.Exception.Message);
			}

			return new WebLongRunningOperationResults(results);
		}

		/// <summary>
		/// Recomputes events during the period
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		/// <returns></returns>
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("forceRecomputeEvents")]
		public ActionResult<WebLongRunningOperation> ForceRecomputeEvents(string start, string end)
		{
			// Same pattern as ForceRecompute, but the work recomputes all events in the period,
			// and each manual run logs its period first.
			var operation = ForceRecomputeEventsLongRunningManager.Execute(_ =>
			{
				var startTime = WebServiceValidationHelper.ParseDateTime(start, "startTime");
				var endTime = WebServiceValidationHelper.ParseDateTime(end, "endTime");

				logger.LogError($"Manual recomputation from {startTime} to {endTime}");
				eventManager.RecomputeAllEvents(startTime, endTime);
			});
			return new WebLongRunningOperation(operation);
		}

		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("forceRecomputeEvents/wait")]
		public ActionResult<WebLongRunningOperationResults> WaitForceRecomputeEvents([FromBody] WebLongRunningOperation operation)
		{
			WebServiceValidationHelper.IsNotNull(operation, nameof(operation));
			// The results, including their state, are returned without further handling.
			var results = ForceRecomputeEventsLongRunningManager.Wait(operation.Id);
			return new WebLongRunningOperationResults(results);
		}

		/// <summary>
		/// Wait for the spatial data export request to complete
		/// </summary>
		/// <param name="operation">The operation to wait for the completion</param>
		/// <returns>The operation results containing the file name to use to download the NetCDF file</returns>
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("exportSpatialData/wait")]
		public ActionResult<ExtendedWebLongRunningOperationResults> WaitExportSpatialData([FromBody] ExtendedWebLongRunningOperation operation)
		{
			// Values are found in previously completed operation
			WebServiceValidationHelper.IsNotNull(operation, nameof(operation));

			// The manager reports only completion; the file name placed in Results is copied from
			// the posted body, which the caller takes from the ExportSpatialData response.
			var results = WaitExportSpatialDataLongRunningManager.Wait(operation.Id);

			return new ExtendedWebLongRunningOperationResults(results)
			{
				Results = operation.FileName,
			};
		}

		/// <summary>
		/// Starts an export request for the spatial data of the specified instance, and related to a period
		/// </summary>
		/// <param name="id">the subdomain holon id to export</param>
		/// <param name="startTime">Request period start</param>
		/// <param name="endTime">Request period end</param>
		/// <returns>The result of the export, the name of the file to load</returns>
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		[HttpPost("exportSpatialData")]
		public ActionResult<ExtendedWebLongRunningOperation> ExportSpatialData(string id, string startTime, string endTime)
		{
			// The output path is fixed before the operation starts so it can be returned at once.
			// It lies in the temp directory and combines the local time, to the second, with a
			// GUID in N format (32 hex digits), so two exports started in the same second still
			// get distinct names.
			var netCDFFileName = Path.Combine(InfluxEnvironment.TempDirectory, StringHelper.FormatCurrentCulture("NetCDF_export_{0:yyyy-MM-dd_HHmmss}_{1:N}.nc", DateTime.Now, Guid.NewGuid()));

			var operation = WaitExportSpatialDataLongRunningManager.Execute(_ =>
			{
				// The id must parse as a GUID and the bounds as dates; as in the recompute
				// endpoints, a bad value fails inside the operation.
				var instanceId = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
				var start = WebServiceValidationHelper.ParseDateTime(startTime, nameof(startTime));
				var end = WebServiceValidationHelper.ParseDateTime(endTime, nameof(endTime));

				dataAdminService.ExportSpatialData(instanceId, start, end, netCDFFileName);
			});

			// The file name travels with the operation, so the client can send both back to the
			// wait endpoint and later use the name to load the file.
			return new ExtendedWebLongRunningOperation(operation)
			{
				FileName = netCDFFileName
			};
		}

		[HttpGet("exportConfigurations")]
		[ProducesResponseType(200)]
		public async Task<ActionResult<IEnumerable<ConfigurationExportInfo>>> GetConfigurationExports()
		{
			// The available exports are returned as the export manager lists them, wrapped in a
			// 200 result.
			return Ok(configurationExportManager.GetAvailableExports());
		}

		[HttpPost("download-export")]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200)]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(500)]
		public AsyncFileProcessorTask DownloadExport([FromBody] ConfigurationExportQuery query)
		{
			WebServiceValidationHelper.IsNotNull(query, nameof(query));

			// This export runs in the async file processor rather than in a long-running manager;
			// the returned handle's Id is what the fileAsyncRendering endpoints use for status,
			// cancellation and download.
			return asyncFileProcessor.StartNew("Export selected configurations", cancellationToken =>
			{
				return configurationExportManager.DownloadExportsResult(query);
			});
		}
	}

	/// <summary>
	/// Adds the generated file name to the standard operation descriptor, so it survives the round
	/// trip from the start endpoint to the wait endpoint.
	/// </summary>
	[DataContract(Namespace = Consts.DataContractNamespace)]
	public class ExtendedWebLongRunningOperation : WebLongRunningOperation
	{
		public ExtendedWebLongRunningOperation(LongRunningOperation operation) :
			base(operation)
		{
		}

		[DataMember(Name = "fileName")]
		public string FileName { get; set; }
	}

	/// <summary>
	/// Uses its own contract namespace and the name longRunningOperationResults instead of the
	/// namespace constant, and adds an untyped Results member that WaitExportSpatialData fills with
	/// the file name.
	/// </summary>
	[DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0", Name = "longRunningOperationResults")]
	public class ExtendedWebLongRunningOperationResults : WebLongRunningOperationResults
	{
		public ExtendedWebLongRunningOperationResults(LongRunningOperationResults results) :
			base(results)
		{ }

		[DataMember(Name = "results")]
		public object? Results { get; set; }
	}
}
