/*
 * User group with its name, display name, member logins, and the global and per-entity roles
 * granted to the group.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration.UserManagement
{
    [DataContract(
        Namespace = "http://schemas.example/influx/web/1.0.0"
        )]
    public class UserGroupDefinition
    {
        [DataMember]
        public string GroupName { get; set; }
        
        [DataMember]
        public string GroupDisplayName { get; set; }

        [DataMember]
        public string[] Logins { get; set; }

        [DataMember]
        public string[] GlobalRoles { get; set; }

        [DataMember]
        public UserEntityRole[] EntityRoles { get; set; }
    }
}
