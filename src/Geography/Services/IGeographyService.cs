/*
 * Declares geography lookups for map pushpins: metadata for entity types and filters, a
 * localizable entity's metadata by name, and two asynchronous pushpin queries, colored and
 * color-scaled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Client.DataSources;

namespace FendaVia.Influx.WebApi.Geography.Services
{
    public interface IGeographyService
    {
        MapPushpinEntityType[] GetTypeMetadatas(IEnumerable<Type> entityTypes, EntityTypesWithFilter[] filters);
        TypeMetadataBase GetLocalizableEntityMetadata(string entityName, ReadOnlyCollection<TypeMetadataBase> types);
        /// <summary>
        /// Both pushpin queries receive type metadata and a cancellation token for abandoning the
        /// request.
        /// </summary>
        Task<MapColoredPushpinResult> GetMapColoredPushpinResultAsync(MapColoredPushpinQuery query, ReadOnlyCollection<TypeMetadataBase> types, CancellationToken cancellationToken);
        Task<MapColorScaledPushpinResult> GetMapColorScaledPushpinResultAsync(MapColorScaledPushpinQuery query, ReadOnlyCollection<TypeMetadataBase> types, CancellationToken cancellationToken);
    }
}
