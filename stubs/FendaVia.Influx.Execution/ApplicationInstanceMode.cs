// Stand-in for the platform's instance modes: a web instance serves the browser client, a task instance only runs
// tasks. Web is the default.
namespace FendaVia.Influx.Execution
{
    public enum ApplicationInstanceMode
    {
        Web,
        Task,
    }
}
