/*
 * Request body for looking up a user by login name.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class UserFindQuery
	{
		public UserFindQuery() { }

		[DataMember]
		public string LoginName { get; set; }
	}
}
