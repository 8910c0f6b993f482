// Stand-in for the platform's Influx entity base and a few small entities (documents with content, public API
// keys), plus the entity-kind test used for navigation.
using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx
{
    public abstract class InfluxEntity : EntityBase
    {
        // The series held by the entity's public property of that name (exact name first, then ignoring case, then
        // the property's data member name), directly or through an entity reference. Null when there is none.
        public ScalarTimeSeries GetScalarTimeSeriesByPropertyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToList();
            var property = properties.FirstOrDefault(p => p.Name == name)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? properties.FirstOrDefault(p => p.GetCustomAttribute<DataMemberAttribute>()?.Name == name);

            return property?.GetValue(this) switch
            {
                ScalarTimeSeries timeSeries => timeSeries,
                IEntityReference reference => reference.Instance as ScalarTimeSeries,
                _ => null,
            };
        }
    }

    public class Document : DocumentInfo
    {
        public byte[] DocumentContent { get; set; }
    }

    public class PublicApiKey : EntityBase
    {
        public string ApiKey { get; set; }
    }

    public static class EntityKindExtensions
    {
        // Areas (entities with a geographic outline) and stations are the entities the client navigates into.
        public static bool IsAreaOrStation(this IEntityBase entityBase)
        {
            return entityBase is IGeographicArea || entityBase is Station;
        }
    }
}
