// Stand-in for the platform's hierarchy model: hierarchy nodes (optionally carrying an entity) and the views of
// them that services return; plus the hierarchy view service contract.
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Em2s.Hierarchies
{
    public class HierarchyNode
    {
        public HierarchyNodeCategory Category { get; set; }

        public int Order { get; set; }
    }

    public class EntityHierarchyNode : HierarchyNode
    {
        public EntityBase Entity { get; set; }
    }

    public class HierarchyNodeView
    {
        public Guid Id { get; set; }

        public LocalizableString Name { get; set; }

        public bool HasChildren { get; set; }

        public HierarchyNode Node { get; set; }

        public IEnumerable<HierarchyNodeView> Children { get; set; } = Array.Empty<HierarchyNodeView>();

        public EntityBase Entity { get; set; }
    }

    public interface IHierarchyView
    {
    }

    // Nothing of the view service is called; this only lets the services that take it be built.
    public class HierarchyView : IHierarchyView
    {
    }
}
