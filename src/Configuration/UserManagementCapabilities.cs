/*
 * Roles that can be granted in user management, split into instance-wide roles and roles held on a
 * specific entity.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class UserManagementCapabilities
	{
		internal UserManagementCapabilities(RoleInfo[] instanceRoles, RoleInfo[] entityRoles)
		{
			InstanceRoles = instanceRoles;
			EntityRoles = entityRoles;
		}

		[DataMember]
		public RoleInfo[] InstanceRoles { get; private set; }

		[DataMember]
		public RoleInfo[] EntityRoles { get; private set; }
	}
}
