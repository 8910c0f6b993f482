// Stand-in for the platform's compute dispatcher. The platform's calculation engine (the computations that depend
// on changed samples) is not rebuilt: this dispatcher records each request and reports it on Flush.
using System.Diagnostics;
using FendaVia.Em2s.TimeSeries;

namespace Lordetro.Em2s.Application.TimeSeries
{
    public interface IComputeDispatcher : IDisposable
    {
        void AppendObservedCompute(DateTime startTime, DateTime endTime, TimeSeriesBase timeSeries);

        void AppendObservedCompute<T>(IEnumerable<DataSample<T>> samples, TimeSeriesBase<T> timeSeries);

        void AppendForecastCompute<T>(IEnumerable<DataSample<T>> samples, DateTime forecastTime, TimeSeriesBase<T> timeSeries);

        void Flush();
    }

    public class ComputeDispatcher : IComputeDispatcher
    {
        private static readonly TraceSource Trace = new TraceSource("ComputeDispatcher");
        private readonly object sync = new object();
        private readonly List<string> pending = new List<string>();
        private readonly List<string> dispatched = new List<string>();
        private readonly string name;

        public ComputeDispatcher(string name)
        {
            this.name = name;
        }

        // The requests sent on by Flush, in order.
        internal IReadOnlyList<string> Dispatched
        {
            get
            {
                lock (sync)
                {
                    return dispatched.ToList();
                }
            }
        }

        public void AppendObservedCompute(DateTime startTime, DateTime endTime, TimeSeriesBase timeSeries)
        {
            Append($"observed {timeSeries?.Id} from {startTime:o} to {endTime:o}");
        }

        public void AppendObservedCompute<T>(IEnumerable<DataSample<T>> samples, TimeSeriesBase<T> timeSeries)
        {
            var list = samples?.ToList() ?? new List<DataSample<T>>();
            var period = list.Count == 0 ? string.Empty : $" from {list.Min(s => s.Time):o} to {list.Max(s => s.Time):o}";
            Append($"observed {timeSeries?.Id}: {list.Count} samples{period}");
        }

        public void AppendForecastCompute<T>(IEnumerable<DataSample<T>> samples, DateTime forecastTime, TimeSeriesBase<T> timeSeries)
        {
            Append($"forecast {timeSeries?.Id} issued {forecastTime:o}: {samples?.Count() ?? 0} samples");
        }

        public void Flush()
        {
            lock (sync)
            {
                foreach (var request in pending)
                {
                    Trace.TraceEvent(TraceEventType.Verbose, 0, $"{name}: {request}");
                }
                dispatched.AddRange(pending);
                pending.Clear();
            }
        }

        public void Dispose()
        {
            Flush();
        }

        private void Append(string request)
        {
            lock (sync)
            {
                pending.Add(request);
            }
        }
    }
}
