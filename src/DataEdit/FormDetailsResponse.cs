using System;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// A data-entry form; Items is only filled when the form values are read.
    /// </summary>
    public class FormDetailsResponse
    {
        public Guid FormId { get; set; }

        public string Name { get; set; }

        public bool IsTypeColumnHidden { get; set; }

        public IReadOnlyList<FormItemResponse>? Items { get; set; }
    }
}
