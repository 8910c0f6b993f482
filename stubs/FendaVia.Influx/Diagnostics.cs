// Stand-in for the platform's tracing helpers: named trace sources whose warnings and errors go to the standard
// error stream, and the platform's own trace source.
using System.Diagnostics;

namespace FendaVia.Influx
{
    public static class TraceSourceExtensions
    {
        private static readonly TraceListener ErrorStreamListener = new ConsoleTraceListener(true);

        // Warnings and errors are written to the standard error stream; verbose and information messages are
        // filtered out unless the host raises the source's level.
        public static TraceSource Create(string name)
        {
            var traceSource = new TraceSource(name, SourceLevels.Warning);
            traceSource.Listeners.Add(ErrorStreamListener);
            return traceSource;
        }

        public static void TraceVerbose(this TraceSource traceSource, string message)
        {
            traceSource?.TraceEvent(TraceEventType.Verbose, 0, message);
        }

        public static void TraceError(this TraceSource traceSource, string message)
        {
            traceSource?.TraceEvent(TraceEventType.Error, 0, message);
        }

        public static void TraceWarning(this TraceSource traceSource, string message)
        {
            traceSource?.TraceEvent(TraceEventType.Warning, 0, message);
        }
    }

    public static class Consts
    {
        public static TraceSource CreateTraceSource()
        {
            return TraceSourceExtensions.Create(typeof(Consts).Namespace);
        }
    }
}
