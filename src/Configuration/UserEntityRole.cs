/*
 * Role names that a user or group holds on one entity, with an optional display name for that
 * entity.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class UserEntityRole
	{
		public UserEntityRole()
		{
		}

		internal UserEntityRole(Guid id, string[] roles)
		{
			EntityId = id;
			Roles = roles;
		}

		[DataMember]
		public Guid EntityId { get; private set; }

		[DataMember]
		public string EntityDisplayName { get; set; }

		[DataMember]
		public string[] Roles { get; private set; }
	}
}
