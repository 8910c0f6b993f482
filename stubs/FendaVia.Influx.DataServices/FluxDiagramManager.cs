// Stand-in for the platform's flux diagram manager: diagrams kept in memory by id; the current
// user may manage them when granted the FluxDiagramManager permission.
using FendaVia.Influx.Security;
using Lordetro.Em2s.Application.Authorization;
using Newtonsoft.Json;

namespace FendaVia.Influx.DataServices
{
    public interface IFluxDiagramManager
    {
        FluxDiagramItemWithPermission GetFluxDiagram(Guid id);

        IEnumerable<FluxDiagramItem> GetFluxDiagrams();

        IEnumerable<FluxDiagramItem> GetFluxDiagrams(Guid parentId);

        FluxDiagramItemWithPermission GetFluxDiagramByParent(Guid parentId);

        void CreateFluxDiagram(FluxDiagramItem item);

        void CopyFluxDiagram(Guid id);

        void UpdateFluxDiagram(Guid id, FluxDiagramItem item);

        void UpdateFluxDiagramContent(Guid id, Diagram diagram);

        void DeleteFluxDiagram(Guid id);
    }

    public class FluxDiagramManager : IFluxDiagramManager
    {
        private readonly object gate = new object();
        private readonly Dictionary<Guid, FluxDiagramItem> diagrams = new Dictionary<Guid, FluxDiagramItem>();
        private readonly IAuthorizationChecker authorizationChecker;

        public FluxDiagramManager(IAuthorizationChecker authorizationChecker)
        {
            this.authorizationChecker = authorizationChecker;
        }

        // Null when no diagram has that id.
        public FluxDiagramItemWithPermission GetFluxDiagram(Guid id)
        {
            FluxDiagramItem item;
            lock (gate)
            {
                if (!diagrams.TryGetValue(id, out item))
                {
                    return null;
                }

                item = Clone(item);
            }

            return new FluxDiagramItemWithPermission { Item = item, Permission = GetPermission() };
        }

        public IEnumerable<FluxDiagramItem> GetFluxDiagrams()
        {
            lock (gate)
            {
                return diagrams.Values.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).Select(Clone).ToList();
            }
        }

        public IEnumerable<FluxDiagramItem> GetFluxDiagrams(Guid parentId)
        {
            lock (gate)
            {
                return diagrams.Values
                    .Where(d => HasParent(d, parentId))
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(Clone)
                    .ToList();
            }
        }

        // The first diagram of that parent (by name); when there is none, no item but the permissions,
        // so the caller knows whether it may create one.
        public FluxDiagramItemWithPermission GetFluxDiagramByParent(Guid parentId)
        {
            return new FluxDiagramItemWithPermission
            {
                Item = GetFluxDiagrams(parentId).FirstOrDefault(),
                Permission = GetPermission()
            };
        }

        // A diagram without id gets a new one.
        public void CreateFluxDiagram(FluxDiagramItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            var stored = Clone(item);
            if (stored.Id == Guid.Empty)
            {
                stored.Id = Guid.NewGuid();
            }

            lock (gate)
            {
                if (diagrams.ContainsKey(stored.Id))
                {
                    throw new InvalidOperationException($"A flux diagram with id {stored.Id} already exists.");
                }

                diagrams[stored.Id] = stored;
            }
        }

        // The copy gets a new id and the name "<name> (copy)".
        public void CopyFluxDiagram(Guid id)
        {
            lock (gate)
            {
                var copy = Clone(GetStored(id));
                copy.Id = Guid.NewGuid();
                copy.Name = $"{copy.Name} (copy)";
                diagrams[copy.Id] = copy;
            }
        }

        // Changes the name, description and parents; the diagram content is kept.
        public void UpdateFluxDiagram(Guid id, FluxDiagramItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            var changes = Clone(item);
            lock (gate)
            {
                var stored = GetStored(id);
                stored.Name = changes.Name;
                stored.Description = changes.Description;
                stored.Parents = changes.Parents;
            }
        }

        // A null diagram clears the content.
        public void UpdateFluxDiagramContent(Guid id, Diagram diagram)
        {
            var content = diagram == null ? null : JsonConvert.DeserializeObject<Diagram>(JsonConvert.SerializeObject(diagram));
            lock (gate)
            {
                GetStored(id).Diagram = content;
            }
        }

        public void DeleteFluxDiagram(Guid id)
        {
            lock (gate)
            {
                diagrams.Remove(id);
            }
        }

        private FluxDiagramItem GetStored(Guid id)
        {
            if (!diagrams.TryGetValue(id, out var stored))
            {
                throw new InvalidOperationException($"The flux diagram {id} does not exist.");
            }

            return stored;
        }

        private FluxDiagramPermission GetPermission()
        {
            return new FluxDiagramPermission
            {
                CanView = true,
                CanManage = authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.FluxDiagramManager).GetAwaiter().GetResult()
            };
        }

        private static bool HasParent(FluxDiagramItem item, Guid parentId)
        {
            return item.Parents != null && item.Parents.Any(p => p != null && p.Id == parentId);
        }

        // Stored diagrams are copies, so a caller changing its object does not change the store.
        private static FluxDiagramItem Clone(FluxDiagramItem item)
        {
            return JsonConvert.DeserializeObject<FluxDiagramItem>(JsonConvert.SerializeObject(item));
        }
    }
}
