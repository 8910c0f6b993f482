/*
 * Declares conversions from event domain objects into client models.
 */
using System.Collections.Generic;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;

namespace FendaVia.Influx.WebApi.Events
{
    public interface IEventClientConverter
    {
        IReadOnlyList<ClientEventOccurrence> Convert(IEnumerable<EventOccurrence> occurrences);

        ClientEventDetails Convert(Event eventObject, Chart chart = null);

        /// <summary>
        /// The new() constraint lets an implementation create the requested ClientEventInfo subtype
        /// itself.
        /// </summary>
        T Convert<T>(IEventPersistenceInfo eventInfo, FendaVia.Em2s.EntityBase entity)
            where T : ClientEventInfo, new();
    }
}
