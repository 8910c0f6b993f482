namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// Messages and errors of one model execution, and the size of its run directory in MB (null
    /// when the directory is missing).
    /// </summary>
    public class ModelExecutionDetails
    {
        public ModelExecutionDetails(long id, string messages, string errors, double? sizeMb)
        {
            Id = id;
            Messages = messages;
            Errors = errors;
            SizeMb = sizeMb;
        }

        public long Id { get; }

        public string Messages { get; }

        public string Errors { get; }

        public double? SizeMb { get; }
    }
}
