/*
 * Describes a pushpin entity type for serialization: its name, display name, member type names and
 * an optional property filter. The filter's value collection starts as an empty list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Geography
{
    public class MapPushpinEntityType
    {
        [DataMember]
        public string TypeName { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string[] Types { get; set; }
        [DataMember]
        public MapPushpinPropertyFilter PropertyFilter { get; set; }
    }

    public class MapPushpinPropertyFilter
    {
        public string PropertyName { get; set; }
        /// <summary>
        /// Starts empty, so callers can enumerate it without a null check unless it is replaced.
        /// </summary>
        public IReadOnlyCollection<MapPushpinPropertyFilterValue> PropertyValues { get; set; } = new List<MapPushpinPropertyFilterValue>();
    }
}
