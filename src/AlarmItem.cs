using System.Runtime.Serialization;
using FendaVia.Em2s.Alarms;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Alarm as sent to the client; only the id comes back when alarms are acknowledged.
	/// </summary>
	[DataContract(Namespace = Consts.DataContractNamespace)]
	public class AlarmItem
	{
		public AlarmItem()
		{
		}

		public AlarmItem(AlarmSample alarmSample)
		{
			Id = alarmSample.Id;
		}

		[DataMember]
		public long Id { get; set; }
	}
}
