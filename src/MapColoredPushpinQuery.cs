/*
 * A request for coloured map pushpins chosen by entity type names instead of an explicit entity
 * list, with an optional data source, a time context, start and end times, and per-type filters.
 * Only the filter array starts empty.
 */
using System;
using System.Runtime.Serialization;

using FendaVia.Influx.Client;
using FendaVia.Influx.Client.DataSources;

namespace FendaVia.Influx.WebApi
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MapColoredPushpinQuery
    {
        public MapColoredPushpinQuery()
        {
            EntityTypesWithFilter = [];
        }

        [DataMember]
        public string[]? EntitiesTypeNames { get; set; }

        [DataMember]
        public MapColoredPushpinDataSource? DataSource { get; set; }

        [DataMember]
        public TimeContext TimeContext { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public EntityTypesWithFilter[] EntityTypesWithFilter { get; set; }
    }
}
