using System;
using System.Threading;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Runs file-producing work in the background and keeps each result until it is downloaded,
	/// cancelled or expired.
	/// </summary>
	public interface IAsyncFileProcessor
	{
		AsyncFileProcessorTask StartNew(string taskName, Func<CancellationToken, AsyncFileProcessorResult> process);

		void Cancel(Guid id);

		bool IsTerminated(Guid id);

		bool HasResult(Guid id);

		AsyncFileProcessorResult? GetFile(Guid id);
	}
}
