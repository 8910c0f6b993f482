/*
 * Request body for the chart cart endpoint: the entity id to attach to unlinked data sources, and
 * those data sources.
 */
using Lordetro.Em2s.Application.TimeSeries;
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Cart
{
    [DataContract(
           Namespace = "http://schemas.example/influx/web/1.0.0")]
    public class ChartCartQuery
    {
        [DataMember(Name = "entityId")]
        public Guid EntityId { get; set; }

        [DataMember(Name = "dataSources")]
        public DataSource[] DataSources { get; set; }
    }
}
