// Stand-in for the platform's hierarchy node helpers (entity of a node, entities below a node,
// siblings, time-series presence, client projection).
using System.Collections;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Indicators;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Em2sExtensions.Hierarchies
{
    public static class HierarchyNodeViewExtensions
    {
        // The one entity store, set by UDHierarchyService when the container builds it.
        internal static IExecutionEntityStore EntityStore { get; set; }

        public static bool HasEntity(this HierarchyNodeView hierarchyNodeView)
        {
            return hierarchyNodeView.GetEntity() != null;
        }

        public static EntityBase GetEntity(this HierarchyNodeView hierarchyNodeView)
        {
            if (hierarchyNodeView == null)
            {
                return null;
            }

            return hierarchyNodeView.Entity ?? (hierarchyNodeView.Node as EntityHierarchyNode)?.Entity;
        }

        // The collection systems that share the parent of the node's entity, the node's own entity included.
        public static IEnumerable<CollectionSystemBase> GetSiblings(this HierarchyNodeView node)
        {
            var entity = node.GetEntity();
            if (entity == null)
            {
                return Enumerable.Empty<CollectionSystemBase>();
            }

            var store = EntityStore;
            if (store == null)
            {
                return entity is CollectionSystemBase self ? new[] { self } : Enumerable.Empty<CollectionSystemBase>();
            }

            var parentId = entity.Parent?.Id;
            return store.Entities
                .OfType<CollectionSystemBase>()
                .Where(e => e.Parent?.Id == parentId)
                .ToList();
        }

        // The entities of type T of the node and of all its descendants, the node first.
        public static IEnumerable<T> SelectEntities<T>(this HierarchyNodeView node)
        {
            var result = new List<T>();
            var seen = new HashSet<Guid>();
            var pending = new Stack<HierarchyNodeView>();
            if (node != null)
            {
                pending.Push(node);
            }

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (current.GetEntity() is T entity && seen.Add(current.GetEntity().Id))
                {
                    result.Add(entity);
                }

                foreach (var child in (current.Children ?? Enumerable.Empty<HierarchyNodeView>()).Reverse())
                {
                    pending.Push(child);
                }
            }

            return result;
        }

        // The stand-in hierarchies have no hidden node.
        public static bool IsHidden(this EntityHierarchyNode entityHierarchyNode)
        {
            return false;
        }

        // True when the node's entity has a time series: through one of its properties (metadata or
        // class), or as a series whose parent it is.
        public static bool HasTimeSeries(this EntityHierarchyNode entityHierarchyNode, IModelMetadata modelMetadata, IEnumerable<EntityBase> all)
        {
            var entity = entityHierarchyNode?.Entity;
            if (entity == null)
            {
                return false;
            }

            var metadata = modelMetadata?.GetTypeMetadata(entity.GetType());
            if (metadata?.Properties != null && metadata.Properties.Any(p => HoldsTimeSeries(p.GetValue(entity))))
            {
                return true;
            }

            if (entity.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.Name != nameof(EntityBase.Parent))
                .Any(p => HoldsTimeSeries(p.GetValue(entity))))
            {
                return true;
            }

            return all != null && all.OfType<TimeSeriesBase>().Any(t => t.Parent?.Id == entity.Id);
        }

        public static IEnumerable<ClientHierarchyNode> AsClientHierarchyNode(this IEnumerable<HierarchyNodeView> nodes, IHierarchyService hierarchyService, IAuthorizationChecker authorizationChecker, IExecutionEntityStore executionEntityStore, IIndicatorManager indicatorManager)
        {
            return (nodes ?? Enumerable.Empty<HierarchyNodeView>())
                .Where(n => n != null)
                .Select(n => new ClientHierarchyNode
                {
                    Id = n.Id,
                    Name = n.Name == null ? null : (string)n.Name,
                    Order = n.Node?.Order ?? 0,
                    HasChildren = n.HasChildren,
                    EntityId = n.GetEntity()?.Id,
                    EntityType = n.GetEntity()?.GetType().Name
                })
                .ToList();
        }

        private static bool HoldsTimeSeries(object value)
        {
            switch (value)
            {
                case null:
                    return false;
                case TimeSeriesBase:
                    return true;
                case IEntityReference reference:
                    return reference.Instance is TimeSeriesBase;
                case string:
                    return false;
                case IEnumerable items:
                    return items.Cast<object>().Any(i => i is TimeSeriesBase || (i as IEntityReference)?.Instance is TimeSeriesBase);
                default:
                    return false;
            }
        }
    }
}
