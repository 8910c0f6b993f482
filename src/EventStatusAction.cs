namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Status change a client may offer on an event.
	/// </summary>
	public enum EventStatusAction
	{
		New,
		Confirmed,
		Rejected,
		Closed
	}
}
