/*
 * Turns domain events, persisted event records and event occurrences into client-side objects.
 * Both generic builders fill the shared fields, then ManageEventDefinition adds definition data
 * and GetEndTime decides whether an end time is exposed. One builder works from an Event and the
 * other from persisted info plus an explicit entity. Display values are formatted through the
 * injected quantity service when the event's definition carries a quantification unit. The details
 * overload also computes a chart time window around the event.
 */
using JetBrains.Annotations;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.WebApi.Events
{
    [UsedImplicitly]
    public class EventClientConverter : IEventClientConverter
    {
        private readonly IQuantityService quantityService;

        public EventClientConverter(IQuantityService quantityService)
        {
            this.quantityService = quantityService;
        }

        public IReadOnlyList<ClientEventOccurrence> Convert(IEnumerable<EventOccurrence> occurrences)
        {
            return occurrences.Select(Convert).ToList();
        }

        public ClientEventDetails Convert(Event eventObject, Chart chart = null)
        {
            // The chart is padded on each side by twice the event duration; for an event from
            // 10:00:00 to 10:00:30, timeDiff is 60 seconds and the window runs from 09:59:00 to
            // 10:01:30.
            var timeDiff = (eventObject.EndTime - eventObject.StartTime).TotalSeconds * 2;
            var chartStartTime = eventObject.StartTime.AddSeconds(-timeDiff);
            var chartEndTime = eventObject.EndTime.AddSeconds(timeDiff);

            // A zero-length event gets no padding, so start equals end; setting the end to now
            // gives the chart a range running up to the present, and the same cap keeps a padded
            // end from lying in the future.
            if (chartEndTime > DateTimeHelper.UtcNowInSeconds || chartStartTime == chartEndTime)
            {
                chartEndTime = DateTimeHelper.UtcNowInSeconds;
            }

            return new ClientEventDetails
            {
                Entity = new EntityInfo(eventObject.Entity),
                Event = Convert(eventObject),
                ChartStartTime = chartStartTime,
                ChartEndTime = chartEndTime,
                ChartConfiguration = chart
            };
        }

        public ClientEvent Convert(Event eventObject)
        {
            // The generic builder fills the shared fields; occurrences are converted one by one
            // and stored as an array.
            var result = Convert<ClientEvent>(eventObject);
            result.Occurrences = Convert(eventObject.Occurrences).ToArray();
            return result;
        }

        /// <summary>
        /// Persisted records do not carry their entity, so the caller supplies it and picks the
        /// concrete client type.
        /// </summary>
        public T Convert<T>(IEventPersistenceInfo eventInfo, EntityBase entity) where T : ClientEventInfo, new()
        {
            return ConvertEventInfo<T>(eventInfo, entity);
        }

        private ClientFormattedDoubleValue GetDisplayValueFromDefinition(EventDefinition definition, double value)
        {
            // The quantity is looked up only for a non-null definition with a unit; otherwise null
            // is passed and the value is formatted without a unit.
            var quantity = (definition?.QuantificationUnit.HasValue ?? false) ? quantityService.GetQuantity(definition.QuantificationUnit.Value) : null;
            return ClientFormattedDoubleValue.Create(value, quantity);
        }

        private T ConvertEventInfo<T>(IEventPersistenceInfo eventObject, IEntityBase entity) where T : ClientEventInfo, new()
        {
            ValidationHelper.IsNotNull(eventObject);
            ValidationHelper.IsNotNull(entity);

            // TryGet may yield null, in which case the display value has no unit and the
            // definition fields stay unset.
            var definition = EventDefinition.TryGet(eventObject.DefinitionId);

            var displayValue = GetDisplayValueFromDefinition(definition, eventObject.Quantification);

            var result = new T
                                {
                                    Id = eventObject.Id,
                                    EntityId = entity.Id,
                                    EntityName = entity.Name,
                                    DetectedTime = eventObject.DetectedTime,
                                    StartTime = eventObject.StartTime,
                                    Severity = eventObject.Severity,
                                    Status = EventStatus.FromId(eventObject.StatusId),
                                    DisplayValue = displayValue
                                };

            result = ManageEventDefinition(EventDefinition.TryGet(eventObject.DefinitionId), result);
            // Uses the status already converted from StatusId in the initializer above.
            result.EndTime = GetEndTime(result.Status, eventObject.EndTime);

            // The last element of the occurrence list supplies the last-occurrence times; a null
            // or empty list leaves those fields at their defaults.
            if (eventObject.Occurrences != null && eventObject.Occurrences.Count > 0)
            {
                var lastOccurence = eventObject.Occurrences.LastOrDefault();
                if (lastOccurence != null)
                {
                    result.LastOccurenceStart = lastOccurence.StartTime;
                    result.LastOccurenceEnd = lastOccurence.EndTime;
                }
            }

            return result;
        }

        private T Convert<T>(Event eventObject) where T : ClientEventInfo, new()
        {
            ValidationHelper.IsNotNull(eventObject);

            var displayValue = GetDisplayValueFromDefinition(eventObject.Definition, eventObject.Quantification);

            var result = new T
                                    {
                                        Id = eventObject.Id,
                                        Severity = eventObject.Severity,
                                        Status = eventObject.Status,
                                        DetectedTime = eventObject.DetectedTime,
                                        StartTime = eventObject.StartTime,
                                        DisplayValue = displayValue
                                    };

            result = ManageEventDefinition(eventObject.Definition, result);

            // Without an entity, EntityId and EntityName keep their defaults rather than failing.
            if (eventObject.Entity != null)
            {
                result.EntityId = eventObject.Entity.Id;
                result.EntityName = eventObject.Entity.Name;
            }
            result.EndTime = GetEndTime(eventObject.Status, eventObject.EndTime);

            if (eventObject.LastOccurrence != null)
            {
                result.LastOccurenceStart = eventObject.LastOccurrence.StartTime;
                result.LastOccurenceEnd = eventObject.LastOccurrence.EndTime;
            }

            return result;
        }

        private ClientEventOccurrence Convert(EventOccurrence occurrence)
        {
            // An occurrence is formatted with the unit of its parent event's definition, so
            // occurrence.Event must be set.
            var displayValue = GetDisplayValueFromDefinition(occurrence.Event.Definition, occurrence.Quantification);

            return new ClientEventOccurrence
            {
                StartTime = occurrence.StartTime,
                EndTime = occurrence.EndTime,
                DisplayValue = displayValue,
            };
        }

        /// <summary>
        /// Mutates and returns the same instance; a null definition leaves it untouched, type
        /// fields need an EventType, and the icon needs a StandardEventType value.
        /// </summary>
        private T ManageEventDefinition<T>(EventDefinition eventDefinition, T clientEventInfoToEnrich) where T : ClientEventInfo
        {
            if (eventDefinition == null)
            {
                return clientEventInfoToEnrich;
            }
            if (eventDefinition.EventType != null)
            {
                clientEventInfoToEnrich.EventTypeDefinitionId = eventDefinition.EventType.Id.ToString();
                clientEventInfoToEnrich.EventType = eventDefinition.EventType.Name;
            }
            clientEventInfoToEnrich.Category = eventDefinition.Category.ToString();

            clientEventInfoToEnrich.EventDefinition = eventDefinition.Name;
            if (eventDefinition.StandardEventType.HasValue)
            {
                clientEventInfoToEnrich.EventTypeIcon = eventDefinition.StandardEventType.ToString();
            }

            return clientEventInfoToEnrich;
        }

        private DateTime? GetEndTime(EventStatus status, DateTime endTimeIfCorrespondingStatus)
        {
            // Statuses are compared by reference to the New and Confirmed instances; for those two
            // the end time is withheld as null, and for every other status the stored end time is
            // returned.
            if (!ReferenceEquals(status, EventStatus.New) && !ReferenceEquals(status, EventStatus.Confirmed))
            {
                return endTimeIfCorrespondingStatus;
            }
            return null;
        }
    }
}
