// Stand-in for the platform's entity properties data source: an entity's simple property values as text.
using System.Globalization;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Client.DataSources
{
    public class EntityPropertiesDataSource : DataSource
    {
        // The entity; the query's EntityId when null.
        public Guid? EntityId { get; set; }

        // The properties to give; all simple-typed public properties when empty.
        public string[] PropertyNames { get; set; }

        public Dictionary<string, string> GetData(IInfluxDataSourceContext influxDataSourceContext, WebDataQuery webDataQuery)
        {
            Guid id = this.EntityId ?? webDataQuery?.EntityId ?? throw new InvalidOperationException("No entity is given to the entity properties data source.");
            var entity = influxDataSourceContext.EntityStore.GetEntityIfExists(id)
                ?? throw new InvalidOperationException($"No entity matches the id {id}.");

            var wanted = this.PropertyNames != null && this.PropertyNames.Length > 0 ? new HashSet<string>(this.PropertyNames, StringComparer.OrdinalIgnoreCase) : null;
            var result = new Dictionary<string, string>();
            foreach (var property in entity.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (wanted != null ? !wanted.Contains(property.Name) : !IsSimple(property.PropertyType))
                {
                    continue;
                }

                object value = property.GetValue(entity);
                result[property.Name] = value switch
                {
                    null => null,
                    DateTime time => time.ToString("o", CultureInfo.InvariantCulture),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    FendaVia.Em2s.IEntityBase reference => reference.Name,
                    _ => value.ToString()
                };
            }

            return result;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(TimeSpan);
        }
    }
}
