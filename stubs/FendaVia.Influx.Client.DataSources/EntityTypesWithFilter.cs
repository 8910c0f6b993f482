// Stand-in for the platform's map entity-type filters: which values of a property an entity type must have to be shown.
using System.Globalization;

namespace FendaVia.Influx.Client.DataSources
{
    public class EntityTypeFilter
    {
        public string PropertyName { get; set; }

        public IEnumerable<string> PropertyValues { get; set; }
    }

    public class EntityTypesWithFilter
    {
        // Short class name of the entity type the filter applies to.
        public string Type { get; set; }

        public EntityTypeFilter Filter { get; set; }

        // The entity's value of the filtered property as text; null when the property does not exist or holds nothing.
        public object GetValue(InfluxEntity influxEntity)
        {
            if (influxEntity == null || string.IsNullOrEmpty(this.Filter?.PropertyName))
            {
                return null;
            }

            var property = influxEntity.GetType().GetProperty(this.Filter.PropertyName);
            if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0)
            {
                return null;
            }

            object value = property.GetValue(influxEntity);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // An entity passes when no filter names its class, or when one of those filters accepts its property value.
        public static bool IsEntityMatchingFilters(InfluxEntity influxEntity, EntityTypesWithFilter[] entityTypesWithFilters)
        {
            if (influxEntity == null)
            {
                return false;
            }

            var filters = (entityTypesWithFilters ?? Array.Empty<EntityTypesWithFilter>())
                .Where(f => f != null && f.Type == influxEntity.GetType().Name)
                .ToList();
            if (filters.Count == 0)
            {
                return true;
            }

            return filters.Any(f =>
            {
                var accepted = f.Filter?.PropertyValues?.ToList();
                if (accepted == null || accepted.Count == 0)
                {
                    return true;
                }

                var value = f.GetValue(influxEntity) as string;
                return value != null && accepted.Contains(value);
            });
        }
    }
}
