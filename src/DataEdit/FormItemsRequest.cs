using System;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Forms and columns to read, and the period to read them over.
    /// </summary>
    public class FormItemsRequest
    {
        public IEnumerable<Guid> FormsId { get; set; }

        public IEnumerable<FormColumnRequest> FormColumns { get; set; }

        public FormItemsTimeContextRequest FormTimeContext { get; set; }
    }
}
