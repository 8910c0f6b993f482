// Stand-in for the platform's flux diagram model (a named diagram with its content, background
// and the hierarchy nodes it belongs to).
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.DataServices
{
    public class FluxDiagramItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public HierarchyParent[] Parents { get; set; }

        public Diagram Diagram { get; set; }
    }

    public class Diagram
    {
        public string Content { get; set; }

        public Background Background { get; set; }
    }

    public class Background
    {
        public int X { get; set; }

        public int Y { get; set; }

        public uint Height { get; set; }

        public uint Width { get; set; }

        public Document Document { get; set; }
    }

    public class FluxDiagramPermission
    {
        public bool CanView { get; set; }

        public bool CanManage { get; set; }
    }

    public class FluxDiagramItemWithPermission
    {
        public FluxDiagramItem Item { get; set; }

        public FluxDiagramPermission Permission { get; set; }
    }
}
