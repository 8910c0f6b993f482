using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
    /// <summary>
    /// Provides info about object that can be created.
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class CreateObjectInfo
    {
        /// <summary>
        /// The public parameterless constructor lets callers build the object with an initializer
        /// and set the name afterwards.
        /// </summary>
        public CreateObjectInfo()
        {
        }

        /// <summary>
        /// .NET type of object that can be created.
        /// </summary>
        [DataMember]
        public String DataContractFullName { get; set; }
    }
}
