/*
 * Produces a deep copy of an entity and gives the copy, and every embedded entity reachable from
 * it, a freshly generated id. Clone round-trips the entity through data-contract serialization,
 * passing the model's non-enum data-contract types as known types. It then assigns a new root id
 * and hands the copy to a recursive walk. The walk follows writable reference-type properties
 * across the whole type hierarchy and gives each embedded reference's instance a new id. A visited
 * dictionary, shared through the recursion, stops any object from being processed twice, so cycles
 * end.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
    public sealed class EntityHelper
    {
        /// <summary>
        /// Clone entity with all embedded entities with new ids.
        /// </summary>
        public static TEntity Clone<TEntity>(TEntity entity, IModelMetadata modelMetadata) where TEntity : EntityBase
        {
            var knowTypes = modelMetadata.Types.Where(t => t.ClrType.IsEnum == false).Where(t => t.ClrType.GetCustomAttribute<DataContractAttribute>(false) != null).OfType<TypeMetadata>().Select(t => t.ClrType).ToArray();

            var serialized = SerializationHelper.SerializeWithDataContract(entity, knowTypes);
            var clone = SerializationHelper.DeserializeWithDataContract<TEntity>(serialized, knowTypes);
            clone.Id = Guid.NewGuid();

            var visited = new Dictionary<object, object>();
            UpdateEmbeddedEntitiesIds(clone, visited);

            return clone;
        }

        private static void UpdateEmbeddedEntitiesIds(object source, Dictionary<object, object> visited)
        {
            // An object reached a second time, including through a cycle, returns here at once.
            if (visited.ContainsKey(source))
                return;

            visited.Add(source, source);

            var properties = new List<PropertyInfo>();
            var type = source.GetType();
            while (type != null)
            {
                const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
                // Only writable, non-string reference-type properties can hold references,
                // collections or nested objects. Using DeclaredOnly while walking BaseType also
                // collects private properties declared on base classes.
                var typeProperties = type.GetProperties(bindingFlags).Where(p => p.CanWrite).Where(p => p.PropertyType.IsValueType == false).Where(p => p.PropertyType != typeof(string)).ToArray();
                properties.AddRange(typeProperties);

                type = type.BaseType;
            }

            foreach (var property in properties)
            {
                var instance = property.GetValue(source);
                if (instance == null)
                    continue;

                // A reference that is not embedded keeps its target's id, and its target is not
                // walked.
                if (instance is IEntityReference reference)
                {
                    if (reference.IsEmbedded && reference.Instance != null)
                    {
                        reference.Instance.Id = Guid.NewGuid();
                        UpdateEmbeddedEntitiesIds(reference.Instance, visited);
                    }
                    continue;
                }

                if (instance is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        // A collection item that is an embedded reference gets a new instance id
                        // here, and the item itself is then walked.
                        if (item is IEntityReference { IsEmbedded: true, Instance: not null } itemReference)
                            itemReference.Instance.Id = Guid.NewGuid();
                        if (item != null)
                            UpdateEmbeddedEntitiesIds(item, visited);
                    }

                    continue;
                }

                UpdateEmbeddedEntitiesIds(instance, visited);
            }
        }
    }
}
