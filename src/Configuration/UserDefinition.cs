/*
 * Converts an Influx user into its client view: login, full name and email, plus global and
 * per-entity roles read from the user's claims.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Security;
using FendaVia.Influx.Users;
using System.Linq;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class UserDefinition
	{
		internal UserDefinition(InfluxUser userInflux)
		{
			this.LoginName = userInflux.UserName;
			this.FullName = userInflux.Name;
			this.Email = userInflux.Email;
			// When Claims is null, both role arrays stay null rather than empty.
			this.GlobalRoles = userInflux.Claims?.Where(cl => cl.Type == "InstanceRole").Select(c => c.Value).ToArray();
			// EntityRole claims without an entity id are dropped. The rest are grouped so each
			// entity appears once; two claims for the same entity give one entry with two roles.
			this.EntityRoles = userInflux.Claims?.Where(c => c.Type == "EntityRole" && c.EntityId.HasValue)
				.GroupBy(c => c.EntityId.Value)
				.Select(g => new UserEntityRole(g.Key, g.Select(c => c.Value).ToArray())).ToArray();
		}

		[DataMember]
		public string LoginName { get; private set; }

		[DataMember]
		public string FullName { get; private set; }

		[DataMember]
		public string Email { get; private set; }

		[DataMember]
		public string[] GlobalRoles { get; set; }

		[DataMember]
		public UserEntityRole[] EntityRoles { get; set; }
	}
}
