using System;
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Values edited in a form for one series.
    /// </summary>
    public class FormTimeSeriesRequest
    {
        public Guid? TimeSeriesId { get; set; }

        public Guid EditFormId { get; set; }

        public IEnumerable<FormDataResponse> Data { get; set; }
    }
}
