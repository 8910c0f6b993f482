using System;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Period shown by a form: observed values up to the query time of the time context, forecast
    /// values after it until EndTime.
    /// </summary>
    public class FormItemsTimeContextRequest
    {
        public TimeContext TimeContext { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }
}
