// Stand-in for the platform's compute dispatcher factory. The compute engine (the calculations that depend on
// changed samples) is not rebuilt: each dispatcher records the requests it is given and reports them on Flush
// (see Lordetro.Em2s.Application.TimeSeries.ComputeDispatcher); the factory keeps the dispatchers it created.
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Execution
{
    public interface IComputeDispatcherFactory
    {
        IComputeDispatcher Create(string name, bool waitForCompletion = false);
    }

    public class RecordingComputeDispatcherFactory : IComputeDispatcherFactory
    {
        private readonly List<ComputeDispatcher> created = new List<ComputeDispatcher>();

        // Requests are recorded at once, so there is nothing to wait for whatever waitForCompletion says.
        public IComputeDispatcher Create(string name, bool waitForCompletion = false)
        {
            var dispatcher = new ComputeDispatcher(name);
            lock (created)
            {
                created.Add(dispatcher);
            }

            return dispatcher;
        }

        // The requests flushed by every dispatcher created so far, in creation order.
        internal IReadOnlyList<string> DispatchedRequests
        {
            get
            {
                lock (created)
                {
                    return created.SelectMany(d => d.Dispatched).ToList();
                }
            }
        }
    }
}
