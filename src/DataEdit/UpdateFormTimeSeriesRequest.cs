using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Values edited in forms, with the period the forms showed.
    /// </summary>
    public class UpdateFormTimeSeriesRequest
    {
        public FormItemsTimeContextRequest FormTimeContext { get; set; }

        public IEnumerable<FormTimeSeriesRequest> TimeSeries { get; set; }
    }
}
