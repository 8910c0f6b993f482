using System;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// One series of a form item with its limits and its values per column, in display unit.
    /// </summary>
    public class FormParameterResponse
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        public IReadOnlyList<FormImpactedSeriesResponse> ImpactedSeries { get; set; }

        public bool IsCurrentParameter { get; set; }

        public string SymbolQuantity { get; set; }

        public IReadOnlyList<FormColumnResponse> Columns { get; set; }
    }
}
