/*
 * Request and response shapes for entity tooltips. A query names a time context and a set of
 * entity identifiers. Each tooltip pairs one entity's identifier with its tooltip data.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Views
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class EntityTooltipQuery
    {
        public EntityTooltipQuery()
        {

        }

        [DataMember]
        public TimeContext TimeContext { get; set; }

        [DataMember]
        public Guid[] EntitiesIds { get; set; }
    }

    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class EntityTooltip
    {
        public EntityTooltip(EntityBase entity, IEnumerable<TooltipData> tooltipData)
        {
            EntityId = entity.Id;
            // ToArray enumerates the sequence once here, so serialization later reads a fixed
            // array.
            TooltipData = tooltipData.ToArray();
        }

        [DataMember]
        public Guid EntityId { get; set; }

        [DataMember]
        public TooltipData[] TooltipData { get; set; }
    }
}
