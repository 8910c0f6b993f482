/*
 * Names a role by its identifier and display name, as listed in user management capabilities.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class RoleInfo
	{
		internal RoleInfo(string role, string name)
		{
			Role = role;
			Name = name;
		}

		[DataMember]
		public string Role { get; private set; }

		[DataMember]
		public string Name { get; private set; }
	}
}
