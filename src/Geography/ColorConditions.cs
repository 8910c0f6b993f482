/*
 * Plain holder grouping configuration conditions with a color and an integer priority.
 */
using FendaVia.Influx.Entities;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.Geography
{
    internal class ColorConditions
    {
        public IList<ConfigurationCondition> Conditions { get; set; }
        public ColorValue Color { get; set; }
        public int Priority { get; set; }
    }
}
