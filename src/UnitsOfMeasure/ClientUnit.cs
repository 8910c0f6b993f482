using System;

namespace FendaVia.Influx.WebApi.UnitsOfMeasure
{
    /// <summary>
    /// A unit a quantity can be displayed in.
    /// </summary>
    public class ClientUnit
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Symbol { get; set; }

        public bool IsDisplayUnit { get; set; }
    }
}
