/*
 * Produces map data: entity type definitions from hierarchy nodes and pushpins, and pushpins for
 * nodes with event data at a time context. Both calls take entity type filters.
 */
using System.Collections.Generic;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Client.DataSources;
using FendaVia.Influx.WebApi.Geography;

namespace FendaVia.Influx.WebApi
{
	public interface IEntityPushpinService
	{
		IEnumerable<MapPushpinEntityType> GetTypeDefinitions(IEnumerable<HierarchyNodeView> hierarchyNodes, IEnumerable<Influx.Client.MapPushpin> pushpins, EntityTypesWithFilter[] filters);
		IEnumerable<Client.MapPushpin> GetMapPushpins(IEnumerable<HierarchyNodeWithEventData> nodes, Client.TimeContext timeContext, EntityTypesWithFilter[] filters);
	}
}
