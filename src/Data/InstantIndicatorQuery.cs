/*
 * Request naming one entity, the indicator names wanted for it and a time window from StartTime to
 * EndTime.
 */
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.Data
{
    public class InstantIndicatorQuery
    {
        public Guid EntityId { get; set; }
        public List<string> IndicatorNames { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
