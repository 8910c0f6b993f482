using System;
using Newtonsoft.Json;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// One value of a form column at a time; the base of the scalar and table values, read back
    /// as the right one of the two when a form is saved.
    /// </summary>
    [JsonConverter(typeof(FormDataResponseJsonConverter))]
    public class FormDataResponse
    {
        public DateTime Time { get; set; }
    }
}
