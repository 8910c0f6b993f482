/*
 * Asynchronous event operations: listing events for a query, optionally for one entity, reading
 * one event's details, changing one or many events' status, and finding the most critical
 * severity.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVia.Influx.Events;

namespace FendaVia.Influx.WebApi
{
	public interface IEventControllerService
	{
		Task<ClientEvent[]> GetEventsAsync(EventQuery query, Guid? entityId); 
		Task<ClientEventDetails> GetEventDetailsAsync(long id);
		Task<ClientEventDetails> ChangeEventStatus(long id, int eventStatusId); 
		Task<ClientEventDetails[]> ChangeEventBulkStatus(IEnumerable<long> idList, int eventStatusId);
		Task<MostCriticalEventSeverityResult> GetMostCriticalEventSeverityAsync(EventQuery query, Guid entityId);

	}
}
