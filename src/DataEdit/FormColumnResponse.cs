using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Values of one parameter in one column. DataType names the class of the Data items
    /// ("full name, assembly name"), the value a client sends back as "$type" when saving.
    /// </summary>
    public class FormColumnResponse
    {
        public int Id { get; set; }

        public IEnumerable<FormDataResponse> Data { get; set; }

        public string DataType { get; set; }

        public FormDataSamplesType DataSamplesType { get; set; }
    }
}
