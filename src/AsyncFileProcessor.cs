/*
 * Runs file-producing jobs on background tasks and keeps them in an in-memory list, guarded by one
 * lock, until their file is collected or expires. StartNew launches a job and returns a handle
 * carrying its Guid. Callers poll IsTerminated and HasResult with that Guid, then fetch the file
 * with GetFile, which removes the entry, so a file can be taken only once. Start launches a
 * cleanup loop, and Stop cancels running jobs, ends that loop and waits for it, so Start has to
 * come first.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.WebApi
{
	public class AsyncFileProcessor : IAsyncFileProcessor, IService
	{
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Required by our framework")]
		private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

		/// <summary>
		/// Seconds a finished job stays collectable after its EndTime before a cleanup pass may
		/// drop it.
		/// </summary>
		private readonly int expirationDelayInSeconds = 60;
		private readonly object sync = new object();

		private readonly List<TaskInstance> instances = new List<TaskInstance>();

		private Task? backgroundTasks;

		private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Milliseconds between cleanup passes; the wait ends early when Stop cancels the token.
		/// </summary>
		private readonly int loopDelay = 10_000;

		public void Start()
		{
			backgroundTasks = Task.Factory.StartNew(() =>
			{
				CleanupBackgroundTask();
			});
		}

		public void Stop()
		{
			lock (sync)
			{
				var tasks = instances.Where(i => i.IsRunning).ToList();
				foreach (var task in tasks)
				{
					task.Cancel();
				}
			}

			cancellationTokenSource.Cancel();
			backgroundTasks.Wait();
			backgroundTasks = null;
		}

		public AsyncFileProcessorTask StartNew(string taskName, Func<CancellationToken, AsyncFileProcessorResult> process)
		{
			lock (sync)
			{
				var instance = new TaskInstance(taskName, process);
				// The job is started and registered inside the same lock, so no other caller and
				// no cleanup pass can look it up before it is in the list.
				instance.Execute();

				instances.Add(instance);

				return new AsyncFileProcessorTask(instance.Id);
			}
		}

		public void Cancel(Guid id)
		{
			lock (sync)
			{
				var instance = instances.SingleOrDefault(t => t.Id == id);
				if (instance != null)
				{
					instance.Cancel();
					// The entry is removed at once; the job itself stops only when the process
					// delegate observes its token.
					instances.Remove(instance);
				}
			}
		}

		public bool IsTerminated(Guid id)
		{
			lock (sync)
			{
				var instance = instances.SingleOrDefault(t => t.Id == id);
				// An unknown or already removed Guid gives false, the same answer as a job that is
				// still running.
				return instance != null && instance.IsRunning == false;
			}
		}

		public bool HasResult(Guid id)
		{
			lock (sync)
			{
				var instance = instances.SingleOrDefault(t => t.Id == id);
				return instance?.Result != null;
			}
		}

		public AsyncFileProcessorResult? GetFile(Guid id)
		{
			lock (sync)
			{
				var instance = instances.SingleOrDefault(t => t.Id == id);
				if (instance != null && instance.Result != null)
				{
					instances.Remove(instance);
					return instance.Result;
				}

				return null;
			}
		}

		private void CleanupBackgroundTask()
		{
			// WaitOne returns true once the token is cancelled, which ends the loop, and false
			// after each 10 s timeout, which triggers a pass.
			while (cancellationTokenSource.Token.WaitHandle.WaitOne(loopDelay) == false)
			{
				try
				{
					// Remove all old files
					lock (sync)
					{
						// Example: a job that ended at t is kept by a pass at t+50 s and dropped
						// by the first pass after t+60 s, so an uncollected file disappears 60 to
						// 70 s after completion.
						var toRemove = instances
							.Where(i => i.IsRunning == false)
							.Where(i => i.EndTime < DateTime.UtcNow.AddSeconds(-expirationDelayInSeconds))
							.ToList();
						instances.RemoveItems(toRemove);
					}
				}
				catch (Exception e)
				{
					TraceSource.TraceError("Async file background error in cleanup method " + e.Message);
					TraceSource.TraceError(e.ToString());
				}
			}
		}

		private class TaskInstance
		{
			private readonly string taskName;
			private readonly Func<CancellationToken, AsyncFileProcessorResult> process;
			private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

			private Task? task;

			public TaskInstance(string taskName, Func<CancellationToken, AsyncFileProcessorResult> process)
			{
				this.taskName = taskName;
				this.process = process;
				Id = Guid.NewGuid();
				IsRunning = true;
				StartTime = DateTime.UtcNow;
				// MaxValue stays until the continuation sets the real end time, which keeps a
				// running job out of the expiry check.
				EndTime = DateTime.MaxValue;
			}

			public Guid Id
			{
				get;
				private set;
			}

			public AsyncFileProcessorResult? Result
			{
				get;
				private set;
			}

			public bool IsRunning
			{
				get;
				private set;
			}

			public DateTime StartTime
			{
				get;
				private set;
			}

			public DateTime EndTime
			{
				get;
				private set;
			}

			public void Execute()
			{
				// The caller's cultures are captured here because the job body runs on a pool
				// thread. They are applied inside the job, and the thread's own cultures are
				// restored in finally.
				var parentCulture = CultureInfo.CurrentCulture;
				var parentUICulture = CultureInfo.CurrentUICulture;

				task = Task.Factory.StartNew(() =>
				{
					var culture = CultureInfo.CurrentCulture;
					var uiCulture = CultureInfo.CurrentUICulture;

					// Use the same culture as the executing thread
					CultureInfo.CurrentCulture = parentCulture;
					CultureInfo.CurrentUICulture = parentUICulture;

					TraceSource.TraceVerbose("Starting file processing task '" + taskName + "'");

					try
					{
						// If process throws, the exception is traced and Result stays null, which
						// HasResult and GetStatus then report as an error.
						Result = process(cancellationTokenSource.Token);
						TraceSource.TraceVerbose("End of file processing '" + taskName + "'");
					}
					catch (Exception e)
					{
						TraceSource.TraceError("Async file error of '" + taskName + "' : " + e.Message);
						TraceSource.TraceError(e.ToString());
					}
					finally
					{
						CultureInfo.CurrentCulture = culture;
						CultureInfo.CurrentUICulture = uiCulture;
					}
				}).ContinueWith(t =>
				{
					// The continuation runs whether or not the job failed, and only after Result
					// is assigned, so once IsRunning is false the Result is final.
					IsRunning = false;
					EndTime = DateTime.UtcNow;
				});
			}

			public void Cancel()
			{
				cancellationTokenSource.Cancel();
			}
		}
	}
}
