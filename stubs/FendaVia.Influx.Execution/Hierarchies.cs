// Stand-in for the platform's hierarchy service: every hierarchy name gives the same tree, built from the entity
// store. Its nodes are the configured objects (Entity and InfluxEntity classes; plain settings objects such as
// quantities, units or color scales are left out); node id = entity id, a node's children are the nodes whose
// Parent it is (in store order), and a node whose parent is not a node is a root.
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Hierarchies;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Execution
{
    public class HierarchyDefinition
    {
        public HierarchyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IHierarchyService
    {
        IEnumerable<T> GetDescendantsUsingDefaultHierarchy<T>(Guid? nodeId) where T : IEntityBase;

        HierarchyNodeView GetNode(HierarchyDefinition hierarchy, Guid id);

        IEnumerable<HierarchyNodeView> GetChildrenUsingAccessRights(string hierarchyName, Guid? parentId);

        IEnumerable<HierarchyNodeView> GetAllNodes(HierarchyDefinition hierarchyDefinition);
    }

    public class InMemoryHierarchyService : IHierarchyService
    {
        private readonly IExecutionEntityStore store;
        private readonly IAuthorizationChecker authorizationChecker;

        public InMemoryHierarchyService(IExecutionEntityStore store, IAuthorizationChecker authorizationChecker)
        {
            this.store = store;
            this.authorizationChecker = authorizationChecker;
        }

        // The nodes of type T below the node (the whole tree when nodeId is null), the node itself excluded.
        public IEnumerable<T> GetDescendantsUsingDefaultHierarchy<T>(Guid? nodeId) where T : IEntityBase
        {
            var tree = new Tree(store);
            var result = new List<T>();
            var visited = new HashSet<Guid>();
            var pending = new Queue<EntityBase>(tree.ChildrenOf(nodeId));
            while (pending.Count > 0)
            {
                var node = pending.Dequeue();
                if (!visited.Add(node.Id))
                {
                    continue;
                }

                if (node is T match)
                {
                    result.Add(match);
                }

                foreach (var child in tree.ChildrenOf(node.Id))
                {
                    pending.Enqueue(child);
                }
            }

            return result;
        }

        // The node of that entity, with its children; null when the entity is not a node of the tree.
        public HierarchyNodeView GetNode(HierarchyDefinition hierarchy, Guid id)
        {
            var tree = new Tree(store);
            var node = tree.Nodes.FirstOrDefault(n => n.Id == id);
            return node == null ? null : tree.CreateView(node);
        }

        // The children of the node (the roots when parentId is null) that the current user may view.
        public IEnumerable<HierarchyNodeView> GetChildrenUsingAccessRights(string hierarchyName, Guid? parentId)
        {
            var tree = new Tree(store);
            return tree.ChildrenOf(parentId)
                .Where(child => authorizationChecker.IsGrantedAsync(PlatformHierarchicalPermissions.ViewData, child.Id).GetAwaiter().GetResult())
                .Select(tree.CreateView)
                .ToList();
        }

        public IEnumerable<HierarchyNodeView> GetAllNodes(HierarchyDefinition hierarchyDefinition)
        {
            var tree = new Tree(store);
            return tree.Nodes.Select(tree.CreateView).ToList();
        }

        // A snapshot of the tree.
        private sealed class Tree
        {
            private readonly HashSet<Guid> ids;
            private readonly ILookup<Guid?, EntityBase> childrenByParent;

            public Tree(IExecutionEntityStore store)
            {
                Nodes = store.Entities.Where(e => e is Entity || e is InfluxEntity).ToList();
                ids = Nodes.Select(n => n.Id).ToHashSet();
                childrenByParent = Nodes.ToLookup(ParentKey);
            }

            public List<EntityBase> Nodes { get; }

            public IEnumerable<EntityBase> ChildrenOf(Guid? parentId)
            {
                return childrenByParent[parentId];
            }

            private Guid? ParentKey(EntityBase node)
            {
                return node.Parent != null && node.Parent.Id != node.Id && ids.Contains(node.Parent.Id) ? node.Parent.Id : null;
            }

            // Order is the node's position among its siblings; the children are built when enumerated.
            public HierarchyNodeView CreateView(EntityBase entity)
            {
                var order = ChildrenOf(ParentKey(entity)).ToList().IndexOf(entity);
                var children = ChildrenOf(entity.Id);
                return new HierarchyNodeView
                {
                    Id = entity.Id,
                    Name = LocalizableString.FromString(entity.Name),
                    Entity = entity,
                    Node = new EntityHierarchyNode { Entity = entity, Category = HierarchyNodeCategory.Primary, Order = order },
                    HasChildren = children.Any(),
                    Children = children.Select(CreateView),
                };
            }
        }
    }
}
