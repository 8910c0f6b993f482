// Stand-in for the platform's urban-drainage hierarchies: their names and a service that reads
// their nodes from the hierarchy service.
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Em2sExtensions.Hierarchies
{
    public static class UDHierarchyDefinitions
    {
        public const string UDEntityHierarchy = "UDEntity";

        public const string UDDefaultHierarchy = "UDDefault";

        public const string UDSewageSystemHierarchy = "UDSewageSystem";
    }

    public interface IUDHierarchyService
    {
        IEnumerable<HierarchyNodeView> GetChildren(string hierarchyName, Guid? entityId);

        IEnumerable<HierarchyNodeView> GetChildren(string hierarchyName);

        IEnumerable<IEntityBase> GetChildrenEntitiesUsingDefaultHierarchy(Guid? id);
    }

    public class UDHierarchyService : IUDHierarchyService
    {
        private readonly IHierarchyService hierarchyService;

        public UDHierarchyService(IHierarchyService hierarchyService, IExecutionEntityStore executionEntityStore)
        {
            this.hierarchyService = hierarchyService;
            // The node extensions find the siblings of a node through the store.
            HierarchyNodeViewExtensions.EntityStore = executionEntityStore;
        }

        // The children of the entity's node, or the root nodes when no entity is given.
        // An entity that is not in the hierarchy has no children.
        public IEnumerable<HierarchyNodeView> GetChildren(string hierarchyName, Guid? entityId)
        {
            var hierarchy = new HierarchyDefinition(hierarchyName);
            if (entityId.HasValue)
            {
                var node = hierarchyService.GetNode(hierarchy, entityId.Value);
                return node?.Children?.ToList() ?? new List<HierarchyNodeView>();
            }

            var nodes = hierarchyService.GetAllNodes(hierarchy)?.ToList() ?? new List<HierarchyNodeView>();
            var childIds = new HashSet<Guid>(nodes.SelectMany(n => n.Children ?? Enumerable.Empty<HierarchyNodeView>()).Select(n => n.Id));
            return nodes.Where(n => !childIds.Contains(n.Id)).ToList();
        }

        public IEnumerable<HierarchyNodeView> GetChildren(string hierarchyName)
        {
            return GetChildren(hierarchyName, null);
        }

        public IEnumerable<IEntityBase> GetChildrenEntitiesUsingDefaultHierarchy(Guid? id)
        {
            return GetChildren(UDHierarchyDefinitions.UDDefaultHierarchy, id)
                .Select(n => n.GetEntity())
                .Where(e => e != null)
                .ToList();
        }
    }
}
