// Stand-in for the platform's entity helpers: attached properties of an entity and the
// "recent data" marker of entities shown with instant values.
using System.Collections;
using System.Reflection;

namespace FendaVia.Influx.Entities
{
    public interface IInstantDisplayValidity
    {
        bool HasRecentData(DateTime time);
    }

    public static class InfluxEntityExtensions
    {
        // The parent is a reference to another entity, never an attached property.
        private const string ParentPropertyName = "Parent";

        // An attached property is a value of type T held by one of the entity's public properties,
        // either directly or as an element of a collection property. Null when the entity has none.
        public static T GetAttachedProperty<T>(this InfluxEntity entity) where T : class
        {
            if (entity == null)
            {
                return null;
            }

            foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.Name == ParentPropertyName)
                {
                    continue;
                }

                var type = property.PropertyType;
                if (typeof(T).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(T)))
                {
                    if (property.GetValue(entity) is T value)
                    {
                        return value;
                    }
                }
                else if (type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type)
                    && property.GetValue(entity) is IEnumerable items)
                {
                    var item = items.OfType<T>().FirstOrDefault();
                    if (item != null)
                    {
                        return item;
                    }
                }
            }

            return null;
        }
    }
}
