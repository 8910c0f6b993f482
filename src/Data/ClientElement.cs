/*
 * Builds a serializable summary of one entity for web clients. The constructor copies the entity's
 * id and name, records its runtime type name and sets the navigation flag. The three event counts
 * are not set here and stay zero until a caller assigns them.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// Element access class
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class ClientElement
    {
        /// <summary>
        /// The entity must not be null, because the first member access on it throws.
        /// </summary>
        public ClientElement(IEntityBase entity)
        {
            EntityId           = entity.Id;
            Name               = entity.Name;
            // ToString on a Type returns the namespace-qualified name, not the short Name.
            EntityType         = entity.GetType().ToString();

            // The flag is taken from the entity's IsAreaOrStation check.
            IsNavigationNode = entity.IsAreaOrStation();
        }

        [DataMember]
        public Guid EntityId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EntityType { get; set; }

        [DataMember]
        public int CriticalEvents { get; set; }

        [DataMember]
        public int WarningEvents { get; set; }

        [DataMember]
        public int InformationEvents { get; set; }

        [DataMember]
        public bool IsNavigationNode { get; set; }
    }
}
