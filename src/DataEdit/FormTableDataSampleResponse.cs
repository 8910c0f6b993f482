namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// One row of a table value: a time span and its value in display unit.
    /// </summary>
    public class FormTableDataSampleResponse
    {
        public FormTableDataSampleResponse()
        {
        }

        public FormTableDataSampleResponse(double timeSpan, double value)
        {
            TimeSpan = timeSpan;
            Value = value;
        }

        public double TimeSpan { get; set; }

        public double Value { get; set; }
    }
}
