/*
 * Maps a connector to the id, name and class name shown in the system view, through one private
 * constructor given the entity and its runtime type.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Em2s.Connectors.Em2sWebApi;
using FendaVia.Influx.DataServices;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// A data connector as listed in the system view.
    /// </summary>
    public class SystemViewConnector
    {
        /// <summary>
        /// A connector that is not an IEntityBase arrives as null here.
        /// </summary>
        public SystemViewConnector(IInfluxConnector influxConnector)
            : this(influxConnector as IEntityBase, influxConnector.GetType())
        {
        }

        public SystemViewConnector(Em2sWebApiDataConnector em2sWebApiDataConnector)
            : this(em2sWebApiDataConnector, em2sWebApiDataConnector.GetType())
        {
        }

        private SystemViewConnector(IEntityBase? entity, Type type)
        {
            // Without an entity, the id is empty and the name is the class name.
            Id = entity?.Id ?? Guid.Empty;
            Name = entity?.Name ?? type.Name;
            Type = type.Name;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }
    }
}
