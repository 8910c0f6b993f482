namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Kind of values held by a form column.
    /// </summary>
    public enum FormDataSamplesType
    {
        Scalar,
        Table
    }
}
