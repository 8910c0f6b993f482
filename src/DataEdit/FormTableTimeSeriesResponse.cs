using System.Collections.Generic;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Table value of a form column at a time.
    /// </summary>
    public class FormTableTimeSeriesResponse : FormDataResponse
    {
        public IReadOnlyList<FormTableDataSampleResponse>? TabValues { get; set; }

        public ClientDataSampleStatus Status { get; set; }
    }
}
