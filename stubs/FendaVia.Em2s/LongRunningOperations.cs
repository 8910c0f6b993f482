// Stand-in for the platform's long-running operations: actions run in the background (Task.Run), their results
// are kept by id and awaited with Wait; plus the web contracts that carry them.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace FendaVia.Em2s
{
    public class LongRunningOperation
    {
        internal LongRunningOperation(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class LongRunningOperationManagerOptions
    {
        public TraceSource TraceSource { get; set; }
    }

    public enum LongRunningOperationState
    {
        Succeeded,
        Failed,
    }

    public class LongRunningOperationResults
    {
        public LongRunningOperationState State { get; set; }

        public Exception Exception { get; set; }
    }

    public class LongRunningOperationManager
    {
        private readonly ConcurrentDictionary<Guid, Task<LongRunningOperationResults>> operations = new ConcurrentDictionary<Guid, Task<LongRunningOperationResults>>();
        private readonly LongRunningOperationManagerOptions options;

        public LongRunningOperationManager(LongRunningOperationManagerOptions options)
        {
            this.options = options ?? new LongRunningOperationManagerOptions();
        }

        public LongRunningOperation Execute(Action<CancellationToken> action)
        {
            ValidationHelper.IsNotNull(action, nameof(action));

            var operation = new LongRunningOperation(Guid.NewGuid());
            operations[operation.Id] = Task.Run(() => Run(operation, action));
            return operation;
        }

        // Blocks until the operation ends; an unknown id gives a Failed result.
        public LongRunningOperationResults Wait(Guid id)
        {
            if (!operations.TryGetValue(id, out var task))
            {
                return new LongRunningOperationResults
                {
                    State = LongRunningOperationState.Failed,
                    Exception = new ArgumentException($"Unknown long running operation '{id}'.", nameof(id)),
                };
            }

            return task.GetAwaiter().GetResult();
        }

        private LongRunningOperationResults Run(LongRunningOperation operation, Action<CancellationToken> action)
        {
            try
            {
                action(CancellationToken.None);
                options.TraceSource?.TraceEvent(TraceEventType.Verbose, 0, $"Long running operation {operation.Id} succeeded.");
                return new LongRunningOperationResults { State = LongRunningOperationState.Succeeded };
            }
            catch (Exception exception)
            {
                options.TraceSource?.TraceEvent(TraceEventType.Error, 0, $"Long running operation {operation.Id} failed: {exception.Message}");
                return new LongRunningOperationResults { State = LongRunningOperationState.Failed, Exception = exception };
            }
        }
    }

    [DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0", Name = "longRunningOperation")]
    public class WebLongRunningOperation
    {
        // Tolerates null: JSON binding calls this constructor with null, then sets Id.
        public WebLongRunningOperation(LongRunningOperation operation)
        {
            Id = operation?.Id ?? Guid.Empty;
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }
    }

    [DataContract(Namespace = "http://schemas.fendavia.com/em2s/1.0.0", Name = "longRunningOperationResults")]
    public class WebLongRunningOperationResults
    {
        public WebLongRunningOperationResults(LongRunningOperationResults longRunningOperationResults)
        {
            State = longRunningOperationResults?.State.ToString();
            Error = longRunningOperationResults?.Exception?.Message;
        }

        [DataMember(Name = "state")]
        private string State { get; set; }

        [DataMember(Name = "error")]
        private string Error { get; set; }
    }
}
