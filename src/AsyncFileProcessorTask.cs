using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Handle of a queued background file task; the client passes its id to getStatus, getFile
	/// and cancel.
	/// </summary>
	[DataContract(Namespace = Consts.DataContractNamespace)]
	public class AsyncFileProcessorTask
	{
		public AsyncFileProcessorTask(Guid id)
		{
			Id = id;
		}

		[DataMember(Name = "id")]
		public Guid Id { get; private set; }
	}
}
