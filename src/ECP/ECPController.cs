/*
 * Exposes two POST endpoints for ECP data over the urban drainage hierarchy. The configuration
 * endpoint resolves the requested entity in the default hierarchy and returns the service's view
 * for the period. The report endpoint gathers the time zone, the sewage system children and the
 * user name on the request thread, then hands CSV rendering to a background file processor and
 * returns its task handle.
 */
using System.Diagnostics;
using System.Dynamic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s.Application.Authorization;
using FendaVia.Em2s.Connectors.Ecp;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Internals.Settings;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Core;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Users;
using Lordetro.Em2s.Application.Web.API.Settings;
using TimeSeries = FendaVia.Em2s.TimeSeries.TimeSeries;
using TimeSpan = System.TimeSpan;

namespace FendaVia.Influx.WebApi.ECP;

[Route("api/ECP")]
[NewtonsoftJsonConvention]
[ApiExplorerSettings(GroupName = nameof(UrbanDrainage))]
[Grant("ViewData")]
public class ECPController(
IExecutionEntityStore entityStore, 
IUDHierarchyService udHierarchyService, 
IHierarchyService hierarchyService, 
IAsyncFileProcessor asyncFileProcessor, 
IECPService ecpService,
IClientTimeZoneService clientTimeZoneService,
IApplicationSettingsService applicationSettingsService,
IQuantityService quantityService,
IHttpContextAccessor httpContextAccessor,
IUserNameProvider userNameProvider) : ControllerBase
{
    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    [HttpPost]
    [Route("configuration")]
    public ECPViewConfiguration PostConfiguration([FromBody] WebDataSamplesQuery query)
    {
        // Without an entity id there is no node to look up, so the request fails before touching
        // the hierarchy.
        if (!query.EntityId.HasValue)
        {
            throw new NotSupportedException("An entity is expected to display the view");
        }
        var selectedHierarchyNode = hierarchyService.GetNode(new HierarchyDefinition(UDHierarchyDefinitions.UDDefaultHierarchy), query.EntityId.Value);

        // Both bounds have their milliseconds truncated before the service call, the same as in
        // the report endpoint.
        return ecpService.GetData(selectedHierarchyNode, query.StartTime.TruncateMillisecond(), query.EndTime.TruncateMillisecond());
    }

    [HttpPost]
    [Route("report")]
    public AsyncFileProcessorTask DownloadECPReport([FromBody] EcpReportRequest request)
    {
        Em2s.ValidationHelper.IsNotNull(request);

        request.Start = request.Start.TruncateMillisecond();
        request.End = request.End.TruncateMillisecond();
        // set in controller because in method it's isolated and not able to inject mandatory services
        var appTimeZone = applicationSettingsService?.GetTimeZone().IanaTimeZone;
        TimeZoneInfo clientTimeZone = clientTimeZoneService.GetWindowsTimeZoneInfoOrLocal(appTimeZone);
        var children = udHierarchyService.GetChildren(UDHierarchyDefinitions.UDSewageSystemHierarchy);
        string userName = httpContextAccessor.HttpContext?.User?.Identity?.Name;
        // The user name is recorded before the background task starts; it may be null when there
        // is no HTTP context or identity.
        userNameProvider.SetUserName(userName);
        return asyncFileProcessor.StartNew($"Rendering report '{nameof(EcpReport)}'", _ =>
        {
            var exporter = new CsvEcpReportExporter(ecpService, quantityService, clientTimeZone);
            // The stream stays open until the lambda returns, after its bytes have been copied
            // into the result.
            using var stream = exporter.ExportCsv(request, children);
            var fileName = request.GetReportFileName(clientTimeZone);
            return new AsyncFileProcessorResult(fileName:fileName, mimeType: exporter.FileMimeType, content:stream.ToArray());
        });
    }
}
