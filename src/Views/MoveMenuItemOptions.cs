using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Views
{
    /// <summary>
    /// MenuItems model manipulate in Swagger
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class MoveMenuItemOptions
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the parent identifier.
        /// </summary>
        /// <value>
        /// The parent identifier.
        /// </value>
        [DataMember]
        public string ParentId { get; set; }

        /// <summary>
        /// Gets or sets the previous.
        /// </summary>
        /// <value>
        /// The previous.
        /// </value>
        [DataMember]
        public string Previous { get; set; }
    }
}
