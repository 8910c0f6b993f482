/*
 * Reads the series stored as children of one connector entity and maps each to its id, name and
 * influx full name, sorted by name for the system view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// Lists the sources of a connector: the series stored under it, by name.
    /// </summary>
    public static class SystemViewConnectorsSourcesBuilder
    {
        public static IEnumerable<SystemViewConnectorSource> BuildSources(IExecutionEntityStore store, Guid connectorId)
        {
            var connector = store.GetEntity(connectorId);

            // Only children that are TimeSeriesBase are kept, and the projection and sort run only
            // when the caller enumerates the result.
            return store.GetChildren<TimeSeriesBase>(connector)
                .Select(timeSeries => new SystemViewConnectorSource
                {
                    Id = timeSeries.Id,
                    Name = timeSeries.Name,
                    FullName = timeSeries.GetInfluxFullName()
                })
                .OrderBy(source => source.Name);
        }
    }
}
