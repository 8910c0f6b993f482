using System;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// A series whose value at the query time tells whether a parameter is the current one, and
    /// the value it must have for that.
    /// </summary>
    public class FormImpactedSeriesResponse
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }

        public DateTime Time { get; set; }

        public double Value { get; set; }

        public string? DisplayValue { get; set; }
    }
}
