/*
 * Request body naming one event by id and the status id it should change to.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class ClientEventStatusChangeAction
		{
				[DataMember]
				public long EventId { get; private set; }

				[DataMember]
				public int StatusId { get; private set; }
		}
}
