/*
 * Request body for changing the status of several events at once: the event ids and one target
 * status id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class ClientEventBulkStatusChangeAction
		{
				[DataMember]
				public IEnumerable<long> ListEventId { get; private set; }

				[DataMember]
				public int  StatusId { get; private set; }
		}
}
