// Stand-in for the platform's runtime status: the host starts the runtime, which then reports Running.
namespace FendaVia.Em2s.Runtime
{
    public enum RuntimeStatus
    {
        Stopped,
        Running,
    }

    public interface IEm2sRuntime
    {
        RuntimeStatus Status { get; }
    }

    // Reports Running; the host (or a test) may switch the status to exercise the not-running paths.
    public class Em2sRuntime : IEm2sRuntime
    {
        public RuntimeStatus Status { get; set; } = RuntimeStatus.Running;
    }
}
