/*
 * Counts events per hierarchy node, limited to what the user may see. ExtractEventStatistics
 * fetches a single event list through GetAllEvents. For each node, it gathers the node and those
 * of its descendants whose events the user may view, joins the events to them on entity id, and
 * counts the matches by severity. New and over events are always queried. When the time context
 * has a chosen query time, the query is limited to that local calendar day and closed events are
 * added.
 */
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;
using FendaVia.Influx.Security.Permissions;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi
{
    public class HierarchyNodeWithEventData
    {
        public static List<HierarchyNodeWithEventData> ExtractEventStatistics(IEventManager eventManager, IAuthorizationChecker authorizationChecker, TimeContext timeContext, IEnumerable<HierarchyNodeView> nodes)
        {
            IEnumerable<IEventPersistenceInfo> allEvents = GetAllEvents(eventManager, timeContext);

            List<HierarchyNodeWithEventData> result = [];
            foreach (HierarchyNodeView node in nodes)
            {
                // Descendants are collected recursively and each is checked for event permission
                // on its own, and Distinct drops nodes reached more than once so their events are
                // not counted twice.
                List<HierarchyNodeView> authorizedChildren = node.Children
                    .RecursiveSelect(n => n.Children)
                    .Where(n => authorizationChecker.CanViewEvents(n.Id))
                    .Distinct()
                    .ToList();

                // The node itself is counted only if its events are viewable, yet its permitted
                // descendants still contribute, so a hidden parent can show its children's counts.
                if (authorizationChecker.CanViewEvents(node.Id))
                {
                    authorizedChildren.Add(node);
                }

                // The join is deferred, so each of the three Count calls below runs it again over
                // allEvents.
                IEnumerable<IEventPersistenceInfo> events = allEvents.Join(authorizedChildren,
                                                                             @event => @event.EntityId,
                                                                             child => child.Id,
                                                                             (@event, child) => @event);

                result.Add(new HierarchyNodeWithEventData
                {
                    Node = node,
                    CriticalEventsCount = events.Count(e => e.Severity == EventSeverity.Critical),
                    WarningEventsCount = events.Count(e => e.Severity == EventSeverity.Warning),
                    InformationalEventsCount = events.Count(e => e.Severity == EventSeverity.Information)
                });
            }

            return result;
        }

        private static IEnumerable<IEventPersistenceInfo> GetAllEvents(IEventManager eventManager, TimeContext timeContext)
        {
            EventQuery query = new();
            query.Status.Add(EventStatus.New);
            query.Status.Add(EventStatus.Over);
            // The day starts at local midnight of the query time, converted back to UTC, and ends
            // one local day later, so the window follows the local calendar even across a
            // daylight-saving change.
            if (!timeContext.UseMostRecentValues)
            {
                // get all closed events on the current day
                query.StartTime = timeContext.QueryTime.ToLocalTime().RoundToBeginningOfDay().ToUniversalTime();
                query.EndTime = query.StartTime!.Value.ToLocalTime().AddDays(1).ToUniversalTime();
                query.Status.Add(EventStatus.Closed);
            }

            return eventManager.GetList(query);
        }

        /// <summary>
        /// The node these counts belong to; the counts cover the node and its permitted
        /// descendants.
        /// </summary>
        public HierarchyNodeView Node { get; set; } = null!;
        public int CriticalEventsCount { get; set; }
        public int WarningEventsCount { get; set; }
        public int InformationalEventsCount { get; set; }
    }
}
