/*
 * Serves the event endpoints by checking profile permissions, reading events through the event
 * manager or events service, changing their status and turning them into client objects. Status
 * changes and detail reads look one event up by id, check permission, then convert it. Lists
 * convert each returned event together with its parent entity. Users with the events manager
 * permission also get the status actions that follow from each event's current status. The
 * severity summary reuses the event list, so its permission checks apply, and the detail view
 * builds a chart marking every occurrence of the event.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security;
using FendaVia.Influx.WebApi.Events;
using Lordetro.Em2s.Application.Authorization;
using static FendaVia.Em2s.ValidationHelper;

namespace FendaVia.Influx.WebApi;

internal class EventControllerService : IEventControllerService
{
    private readonly IHierarchyService hierarchyService;
    private readonly IHierarchyView hierarchyView;
    private readonly IEventManager eventManager;
    private readonly IAuthorizationChecker authorizationChecker;
    private readonly IExecutionEntityStore entityStore;
    private readonly IClientService clientService;
    private readonly IEventClientConverter eventClientConverter;
    private readonly IEventsService eventService;

    public EventControllerService(
        IHierarchyService hierarchyService,
        IHierarchyView hierarchyView,
        IEventManager eventManager,
        IAuthorizationChecker authorizationChecker,
        IExecutionEntityStore entityStore,
        IClientService clientService,
        IEventClientConverter eventClientConverter,
        IEventsService eventService)
    {
        this.hierarchyService = hierarchyService;
        this.hierarchyView = hierarchyView;
        this.eventManager = eventManager;
        this.authorizationChecker = authorizationChecker;
        this.entityStore = entityStore;
        this.clientService = clientService;
        this.eventClientConverter = eventClientConverter;
        this.eventService = eventService;
    }

    public async Task<ClientEventDetails> ChangeEventStatus(long id, int eventStatusId)
    {
        EventQuery query = new EventQuery() { Id = id };
        // First throws when the query matches no event, so an unknown id ends the call with an
        // exception.
        Event currentEvent = eventManager.Get(query).First();

        if (!(await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsManagerPermission)))
        {
            throw new NotSupportedException("Insufficient user privileges");
        }
      
        // EventStatus.FromId maps the raw id to a status. After ChangeStatus, currentEvent is
        // converted with no chart, as null is passed.
        EventStatusChangeInfo info = new EventStatusChangeInfo(EventStatus.FromId(eventStatusId));

        eventManager.ChangeStatus(currentEvent, info);

        return eventClientConverter.Convert(currentEvent, null);
    }

    public async Task<ClientEventDetails[]> ChangeEventBulkStatus(IEnumerable<long> idList, int eventStatusId)
    {
        List<ClientEventDetails> clientEventDetails = new List<ClientEventDetails>();

        // Ids are changed one after another, each with its own lookup and permission check. If one
        // throws, the loop stops and the changes already made are not undone here. A repeated id
        // is changed and returned twice.
        foreach (long id in idList)
        {
            clientEventDetails.Add(await ChangeEventStatus(id, eventStatusId));
        }

        return clientEventDetails.ToArray();
    }

    public async Task<ClientEventDetails> GetEventDetailsAsync(long id)
    {
        EventQuery query = new EventQuery() { Id = id };
        Event currentEvent = eventManager.Get(query).First();

        if (!(await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsViewer)))
        {
            throw new NotSupportedException("Insufficient user privileges");
        }

        // Unlike ChangeEventStatus, the converter here gets the chart built by
        // PopulateChartContent.
        ClientEventDetails eventDetails = eventClientConverter.Convert(currentEvent, PopulateChartContent(currentEvent));

        // Only managers get the actions allowed from the event's current status; viewers get the
        // details without them.
        if (await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsManagerPermission))
        {
            EventStatusAction[] eventStatusActions = ClientEvent.GetStatusAction(eventDetails.Event.Status);
            eventDetails.Event.AddActions(eventStatusActions);
        }

        return eventDetails;
    }

    public async Task<ClientEvent[]> GetEventsAsync(EventQuery query, Guid? entityId)
    {
        List<ClientEvent> results = new List<ClientEvent>();

        if (!(await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsViewer)))
        {
            throw new NotSupportedException("Insufficient user privileges");
        }

        EventWithParentEntity[] eventsWithEntities = await eventService.GetEventsAsync(query, entityId);

        // Checked once before the loop, and the result then applies to every event in the list.
        var hasManagerPermission = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.EventsManagerPermission);

        // Entries are filtered by SelectNonNull before conversion, and each event is converted
        // together with its parent entity.
        foreach (EventWithParentEntity eventWithEntity in eventsWithEntities.SelectNonNull())
        {
            var clientEvent = eventClientConverter.Convert<ClientEvent>(eventWithEntity.Event, eventWithEntity.Entity);

            if (hasManagerPermission)
            {
                EventStatusAction[] eventStatusActions = ClientEvent.GetStatusAction(clientEvent.Status);
                clientEvent.AddActions(eventStatusActions);
            }

            results.Add(clientEvent);
        }

        return results.ToArray();
    }

    public async Task<MostCriticalEventSeverityResult> GetMostCriticalEventSeverityAsync(EventQuery query, Guid entityId)
    {
        MostCriticalEventSeverityResult result = new MostCriticalEventSeverityResult()
        {
            EntityId = entityId,
        };

        // This goes through GetEventsAsync, so the viewer permission is needed here too. The
        // returned events are then filtered again in memory against the query's start and end
        // times.
        IEnumerable<ClientEvent> clientEvents = await GetEventsAsync(query, entityId);

        if (query.StartTime != null)
        {
            clientEvents = clientEvents.Where(e => e.StartTime >= query.StartTime);
        }

        if (query.EndTime != null)
        {
            clientEvents = clientEvents.Where(e => e.EndTime <= query.EndTime);
        }

        if (clientEvents.Any())
        {
            // Min compares the enum's underlying values, so of events with values 3, 1 and 2 the
            // result is 1. If no event is left, Severity stays null.
            result.Severity = clientEvents.Select(e => e.Severity).Min();
        }

        return result;
    }

    private Chart PopulateChartContent(
           Event @event)
    {
        // The cast throws InvalidCastException if the event's entity is not an InfluxEntity.
        InfluxEntity entity = (InfluxEntity)@event.Entity;
        ClientCompositionContext context = new ClientCompositionContext(entity, new Client.TimeContext(), entityStore);

        var entityDetailsProvider = eventManager.GetClientEventEntityDetailsProvider(@event);

        EntityDetails entityDetails = new EntityDetails(context);

        // Registered providers fill the fresh EntityDetails in order. Without any, the client
        // service builds the details for the entity instead.
        if (entityDetailsProvider != null && entityDetailsProvider.Length > 0)
        {
            foreach (EventContentPoviderRegistration element in entityDetailsProvider)
            {
                element.PopulateEntityDetails(entity, @event, entityDetails);
            }
        }
        else
        {
            entityDetails = clientService.GetEntityDetails(context);
        }

        // Create chart for event
        var distinctCharts = entityDetails.Sections.Select(s => s.Content).OfType<Chart>().ToList();

        // The first chart found among the sections is reused. If there is none, a new Events
        // section is created at index 0 to hold one.
        Chart chart = distinctCharts.Count > 0 ?
                        distinctCharts.First() :
                        entityDetails.CreateNewSection(WepApiResourcesUI.Events, 0).CreateChart();

        // Each occurrence becomes a vertical range from its start to its end time, so an event
        // that occurred three times shows three ranges.
        foreach (EventOccurrence currentOccurrence in @event.Occurrences)
        {
            chart.VerticalAnnotations.Add(new ChartVerticalRangeAnnotation(currentOccurrence.StartTime, currentOccurrence.EndTime));
        }

        return chart;
    }
}
