namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// One column of a form: its id and the simulation its values are read from (none for the
    /// current context).
    /// </summary>
    public class FormColumnRequest
    {
        public int Id { get; set; }

        public int? SimulationId { get; set; }
    }
}
