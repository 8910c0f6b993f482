/*
 * Lets a client follow a job started in the async file processor by the job's Guid, passed as a
 * string: cancel it, long-poll its status, and download its file once.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace FendaVia.Influx.WebApi
{
	[Route("api/fileAsyncRendering")]
	[NewtonsoftJsonConvention]
	[ApiExplorerSettings(GroupName = "UrbanDrainage")]
	public class FileAsyncRenderingController : ControllerBase
	{
		private readonly IAsyncFileProcessor asyncFileProcessor;
		private readonly int waitDelay = 20_000;

		public FileAsyncRenderingController(IAsyncFileProcessor asyncFileProcessor)
		{
			this.asyncFileProcessor = asyncFileProcessor;
		}

		/// <summary>
		/// Each UTF-8 byte becomes one char with the same code, so é (bytes C3 A9) yields the two
		/// chars Ã and ©, while ASCII names pass through unchanged.
		/// </summary>
		public static string EncodeFilename(string filename)
		{
			var utf8 = new UTF8Encoding();
			var utfBtye = utf8.GetBytes(filename);

			var isoBytes = new char[utfBtye.Length];
			for (var i = 0; i < utfBtye.Length; i++)
			{
				isoBytes[i] = Convert.ToChar(utfBtye[i]);
			}

			return new string(isoBytes);
		}

		[HttpGet]
		[Route("cancel")]
		public void Cancel(string id)
		{
			var taskId = WebServiceValidationHelper.ParseGuidId(id, nameof(id));
			asyncFileProcessor.Cancel(taskId);
		}

		[HttpGet]
		[Route("getStatus")]
		public ProcessingStatus GetStatus(string id)
		{
			var taskId = WebServiceValidationHelper.ParseGuidId(id, nameof(id));

			// Long-polls for up to 20 s, checking every 200 ms. A finished job with a result gives
			// Finished, one without a result gives OnError, and a timeout gives Running, which is
			// also what an unknown Id yields.
			var timeout = DateTime.UtcNow.AddMilliseconds(waitDelay);
			while (timeout > DateTime.UtcNow)
			{
				if (asyncFileProcessor.IsTerminated(taskId))
				{
					if (asyncFileProcessor.HasResult(taskId))
					{
						return ProcessingStatus.Finished;
					}
					else
					{
						return ProcessingStatus.OnError;
					}
				}
				else
				{
					Thread.Sleep(200);
				}
			}

			return ProcessingStatus.Running;
		}

		[HttpGet]
		[AllowAnonymous]
		[Route("getFile")]
		public FileResult GetFile(string task)
		{
			var taskId = WebServiceValidationHelper.ParseGuidId(task, nameof(task));
			// GetFile removes the job from the processor, so a second request for the same task
			// throws.
			var file = asyncFileProcessor.GetFile(taskId);
			if (file == null)
			{
				throw new InvalidOperationException("Result file is empty or not ready");
			}

			var filename = file.FileName;
			return File(file.Content, file.MimeType, filename);
		}
	}
}
