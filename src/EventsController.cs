/*
 * Exposes the event HTTP endpoints and hands each request to the event controller service after
 * building an EventQuery. Queries are built in two ways. WebDataQuery requests always ask for New
 * and Over events; unless the most recent values are wanted, they are also limited to one day and
 * Closed is added. ClientEventQuery requests map the client's times, severities, statuses and
 * types. Reading needs the EventsViewer grant on the class, status changes also need the
 * EventsManagerPermission grant, and the service checks permissions again.
 */
using Influx.AspNetCore.Common;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security;
using Lordetro.Em2s.Application.Authorization;
using static FendaVia.Em2s.CollectionExtensions;
using static FendaVia.Em2s.ValidationHelper;

namespace FendaVia.Influx.WebApi;

[Route("api/events")]
[NewtonsoftJsonConvention]
[Grant("EventsViewer")]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class EventsController : ControllerBase
{
    private readonly IExecutionEntityStore entityStore;
    private readonly IAuthorizationChecker authorizationChecker;

    private readonly IEventControllerService eventControllerService;

    public EventsController(
        IExecutionEntityStore entityStore,
        IAuthorizationChecker authorizationChecker,
        IEventControllerService eventControllerService)
    {
        // Only the service is checked for null. The store and checker are used just by
        // GetEventQueryOptions.
        IsNotNull(eventControllerService);
        this.entityStore = entityStore;
        this.authorizationChecker = authorizationChecker;
        this.eventControllerService = eventControllerService;
    }

    [HttpPost]
    [Route("events")]
    public async Task<ClientEventInfo[]> GetEvents(
          [FromBody] WebDataQuery query)
    {
        IsNotNull(query);
        return await eventControllerService.GetEventsAsync(GetEventQuery(query), query.EntityId);
    }

    [HttpPost]
    [Route("MostCriticalEventSeverity")]
    public async Task<MostCriticalEventSeverityResult> GetMostCriticalEventSeverity([FromBody] WebDataQuery query)
    {
        IsNotNull(query);

        // The severity summary is always for one entity, so a missing EntityId is rejected before
        // any query is built.
        if (query.EntityId == null)
        {
            throw new InvalidOperationException("Entity Id cannot be null.");
        }

        return await eventControllerService.GetMostCriticalEventSeverityAsync(GetEventQuery(query), query.EntityId.Value);
    }

    [HttpGet]
    [Route("eventDetails")]
    public async Task<ClientEventDetails> GetEventDetails(long id)
    {
        return await eventControllerService.GetEventDetailsAsync(id);
    }

    [HttpGet]
    [Route("eventQueryOptions")]
    public ClientEventQueryOptions GetEventQueryOptions()
    {
        return new ClientEventQueryOptions(this.entityStore, this.authorizationChecker);
    }

    [HttpPost]
    [Route("eventQuery")]
    public async Task<ClientEvent[]> GetEventQuery([FromBody] ClientEventQuery query)
    {
        IsNotNull(query);

        Guid? nodeId = null;

        // A blank or missing NodeId leaves nodeId null, and the service then gets a null entity
        // id. Otherwise the text must parse as a Guid.
        if (!string.IsNullOrWhiteSpace(query.NodeId))
        {
            nodeId = WebServiceValidationHelper.ParseGuidId(query.NodeId, "NodeId");
        }

        EventQuery eventQuery = new EventQuery()
        {
            StartTime = query.StartTime,
            EndTime = query.EndTime
        };

        // A missing or empty severity list adds nothing to Severities.
        if (query.Severities != null && query.Severities.Count > 0)
        {
            eventQuery.Severities.AddRange(query.Severities);
        }

        // Statuses being null selects the defaults New, Closed and Over. An empty, non-null list
        // adds no status at all.
        if (query.Statuses != null)
        {
            foreach (int statusId in query.Statuses)
            {
                EventStatus status = EventStatus.FromId(statusId);
                eventQuery.Status.Add(status);
            }
        }
        else
        {
            eventQuery.Status.Add(EventStatus.New);
            eventQuery.Status.Add(EventStatus.Closed);
            eventQuery.Status.Add(EventStatus.Over);
        }

        if (query.Types != null && query.Types.Count > 0)
        {
            // One event type can yield several definitions, and SelectMany flattens them into a
            // single list.
            List<EventDefinition> eventDefinitionsFromQuery = query.Types.SelectMany(eventType => EventDefinition.FromEventType(eventType)).ToList();
            eventQuery.Definitions.AddRange(eventDefinitionsFromQuery);
        }

        return await eventControllerService.GetEventsAsync(eventQuery, nodeId);
    }

    [HttpPost]
    [Route("changeEventStatus")]
    [Grant("EventsManagerPermission")]
    public async Task<ClientEventDetails> ChangeEventStatus([FromBody] ClientEventStatusChangeAction clientEventStatus)
    {
        IsNotNull(clientEventStatus);

        return await eventControllerService.ChangeEventStatus(clientEventStatus.EventId, clientEventStatus.StatusId);
    }

    [HttpPost]
    [Route("changeEventStatusBulk")]
    [Grant("EventsManagerPermission")]
    public async Task<ClientEventDetails[]> ChangeEventBulkStatus([FromBody] ClientEventBulkStatusChangeAction clientEventBulkStatus)
    {
        IsNotNull(clientEventBulkStatus);

        return await eventControllerService.ChangeEventBulkStatus(clientEventBulkStatus.ListEventId, clientEventBulkStatus.StatusId);
    }

    private EventQuery GetEventQuery(WebDataQuery query)
    {
        EventQuery result = new EventQuery();

        // New and Over are asked for in both modes; Closed is added only when a day window is set.
        result.Status.Add(EventStatus.New);
        result.Status.Add(EventStatus.Over);

        if (!query.TimeContext.UseMostRecentValues)
        {
            // Example: a query time of 15:30 local is rounded by RoundToBeginningOfDay in local
            // time and converted to UTC, and the window ends exactly one day later. The day
            // boundary therefore follows the local calendar, not UTC.
            result.StartTime = query.TimeContext.QueryTime.ToLocalTime().RoundToBeginningOfDay().ToUniversalTime();
            result.EndTime = result.StartTime.Value.AddDays(1);
            result.Status.Add(EventStatus.Closed);
        }

        return result;
    }
}
