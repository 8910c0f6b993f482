/*
 * Status of a processing run: running, finished or on error.
 */
namespace FendaVia.Influx.WebApi;

public enum ProcessingStatus
{
    Running = 1,
    Finished = 2,
    OnError = 3
}
