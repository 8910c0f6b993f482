/*
 * Flattens an Event into a serializable shape. Severity, status and category become strings via
 * ToString, and the source entity is wrapped in ApiEntity. Each occurrence is projected into an
 * ApiEventOccurence with its own start, end and quantification.
 */
namespace FendaVia.Influx.WebApi.Public
{
    using FendaVia.Em2s;
    using FendaVia.Influx.Events;
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract(Name = "Event", Namespace = PublicDataController.DataContractNamespace)]
    public class ApiEvent
    {
        public ApiEvent(Event @event)
        {
            this.Id = @event.Id;
            this.Category = @event.Definition.Category.ToString();
            this.Name = @event.Definition.Name;
            this.Type = @event.Definition.EventType.Name;
            // ApiEntity is built from the entity alone, so its TimeSeries and Indicators stay null
            // in event output.
            this.Entity = new ApiEntity(@event.Entity);
            this.StartTime = @event.StartTime;
            this.EndTime = @event.EndTime;
            this.Severity = @event.Severity.ToString();
            this.Quantification = @event.Quantification;
            this.Status = @event.Status.ToString();

            // Occurrences are copied into an array right away, so the response holds a fixed list
            // rather than a deferred query over the event's collection.
            this.Occurrences = (from o in @event.Occurrences select new ApiEventOccurence(o)).ToArray();
        }

        /// <summary>
        /// Event identifier
        /// </summary>
        [DataMember]
        public long Id { get; private set; }

        /// <summary>
        /// Gets event type name
        /// </summary>
        [DataMember]
        public string Type { get; private set; }

        /// <summary>
        /// Gets the event name
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string Category { get; private set; }

        /// <summary>
        /// Gets the entity which is the source of the event
        /// </summary>
        [DataMember]
        public ApiEntity Entity { get; private set; }

        /// <summary>
        /// Gets the event start time
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Gets the event end time
        /// </summary>
        [DataMember]
        public DateTime? EndTime { get; private set; }

        [DataMember]
        public string Severity { get; private set; }


        /// <summary>
        /// The setter is internal, so other code in this assembly can change the quantification
        /// after construction, unlike the other properties.
        /// </summary>
        [DataMember]
        public double Quantification
        {
            get;
            internal set;
        }

        [DataMember]
        public string Status { get; private set; }

        [DataMember]
        public ApiEventOccurence[] Occurrences { get; private set; }
    }

    /// <summary>
    /// One occurrence within an event. EndTime is nullable and is copied as is from the
    /// EventOccurrence, as are StartTime and Quantification.
    /// </summary>
    public class ApiEventOccurence
    {
        public ApiEventOccurence(EventOccurrence occurence)
        {
            this.StartTime = occurence.StartTime;
            this.EndTime = occurence.EndTime;
            this.Quantification = occurence.Quantification;
        }

        public DateTime StartTime { get; private set; }

        public DateTime? EndTime { get; private set; }

        public double Quantification { get; private set; }
    }
}
