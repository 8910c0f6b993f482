// Stand-in for the platform's client service, in memory: menu tree and view contents (seeded from
// <DataDirectory>/Client/mainmenu.json when present), entity panels and tooltips built from the entity's properties and samples.
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Client
{
    public class ClientService : IClientService
    {
        public const string SeedFileName = "mainmenu.json";

        private readonly object sync = new object();
        private readonly Dictionary<Guid, MainMenuItem> menuItems = new Dictionary<Guid, MainMenuItem>();
        private readonly Dictionary<Guid, string> views = new Dictionary<Guid, string>();
        private readonly IExtendedFormattedDataSampleConverter converter;

        public ClientService(IExtendedFormattedDataSampleConverter converter)
        {
            this.converter = converter ?? throw new ArgumentNullException(nameof(converter));
            this.LoadSeed();
        }

        public EntityDetails GetEntityDetails(ClientCompositionContext clientCompositionContext)
        {
            var details = new EntityDetails(clientCompositionContext);
            details.CreateNewSection("Properties", 0).Content = this.GetLines(clientCompositionContext, true).ToArray();

            var series = TimeSeriesSamples.GetScalarTimeSeriesProperties(clientCompositionContext?.Entity).ToList();
            if (series.Count > 0)
            {
                var chart = details.CreateNewSection("Chart", 1).CreateChart();
                foreach (var (_, timeSeries) in series)
                {
                    chart.TimeSeriesIds.Add(timeSeries.Id);
                }
            }

            return details;
        }

        public string GetViewContent(Guid id)
        {
            lock (this.sync)
            {
                return this.views.TryGetValue(id, out var content) ? content : null;
            }
        }

        // One menu source here, so inherit changes nothing: the root items ordered by Order then Title, each with its children.
        public MainMenuItem[] GetMenuItems(bool inherit)
        {
            lock (this.sync)
            {
                return this.GetChildren(null).ToArray();
            }
        }

        // Name, then the entity's series values at the context time.
        public IEnumerable<TooltipData> GetClientTooltip(ClientCompositionContext context)
        {
            return this.GetLines(context, false).ToArray();
        }

        // Short label: name and mnemonic.
        public IEnumerable<TooltipData> GetClientLabels(ClientCompositionContext context)
        {
            var entity = context?.Entity;
            if (entity == null)
            {
                return Array.Empty<TooltipData>();
            }

            var labels = new List<TooltipData> { new TooltipData { Name = nameof(entity.Name), Value = entity.Name } };
            if (!string.IsNullOrEmpty(entity.Mnemonic))
            {
                labels.Add(new TooltipData { Name = nameof(entity.Mnemonic), Value = entity.Mnemonic });
            }

            return labels;
        }

        // Stores the content under the item's view id (a new id when it has none) and then the item.
        public void SaveView(MainMenuItem item, string viewContent)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item), "No menu item holds this view.");
            }

            lock (this.sync)
            {
                if (item.ViewId == null || item.ViewId == Guid.Empty)
                {
                    item.ViewId = Guid.NewGuid();
                }

                this.views[item.ViewId.Value] = viewContent;
                this.StoreItem(item);
            }
        }

        public void SaveMenuItem(MainMenuItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (this.sync)
            {
                this.StoreItem(item);
            }
        }

        // Removes the item, its descendants and their views.
        public void DeleteMenuItem(MainMenuItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (this.sync)
            {
                if (!this.menuItems.ContainsKey(item.Id))
                {
                    throw new InvalidOperationException($"The item {item.Id} does not exist.");
                }

                foreach (var id in this.GetSubtreeIds(item.Id).ToList())
                {
                    if (this.menuItems[id].ViewId is Guid viewId)
                    {
                        this.views.Remove(viewId);
                    }

                    this.menuItems.Remove(id);
                }
            }
        }

        // Puts the item under parentId, right after previousId (first when null), and renumbers that level's Order from 1.
        public void MoveMenuItem(MainMenuItem item, Guid? parentId, Guid? previousId)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (this.sync)
            {
                if (!this.menuItems.TryGetValue(item.Id, out var stored))
                {
                    throw new InvalidOperationException($"The item {item.Id} does not exist.");
                }

                if (parentId != null)
                {
                    if (!this.menuItems.ContainsKey(parentId.Value))
                    {
                        throw new InvalidOperationException($"The parent item {parentId} does not exist.");
                    }

                    if (this.GetSubtreeIds(item.Id).Contains(parentId.Value))
                    {
                        throw new InvalidOperationException("A menu item cannot be moved under itself.");
                    }
                }

                stored.ParentId = parentId;
                var siblings = this.SortedLevel(parentId).Where(i => i.Id != stored.Id).ToList();
                int index = 0;
                if (previousId != null)
                {
                    int previousIndex = siblings.FindIndex(i => i.Id == previousId.Value);
                    index = previousIndex < 0 ? siblings.Count : previousIndex + 1;
                }

                siblings.Insert(index, stored);
                for (int i = 0; i < siblings.Count; i++)
                {
                    siblings[i].Order = i + 1;
                }
            }
        }

        private void StoreItem(MainMenuItem item)
        {
            var copy = item.CopyWithoutChildren();
            if (copy.ParentId == copy.Id)
            {
                copy.ParentId = null;
            }

            copy.LocalizableTitle ??= MainMenuItem.LocalizeTitle(copy.Title);
            this.menuItems[copy.Id] = copy;
        }

        private IEnumerable<MainMenuItem> SortedLevel(Guid? parentId)
        {
            return this.menuItems.Values
                .Where(i => parentId == null
                    ? i.ParentId == null || !this.menuItems.ContainsKey(i.ParentId.Value)
                    : i.ParentId == parentId)
                .OrderBy(i => i.Order)
                .ThenBy(i => i.Title, StringComparer.CurrentCulture);
        }

        private IEnumerable<MainMenuItem> GetChildren(Guid? parentId)
        {
            foreach (var stored in this.SortedLevel(parentId))
            {
                var copy = stored.CopyWithoutChildren();
                var children = this.GetChildren(stored.Id).ToArray();
                copy.Children = children.Length > 0 ? children : null;
                yield return copy;
            }
        }

        private IEnumerable<Guid> GetSubtreeIds(Guid id)
        {
            yield return id;
            foreach (var child in this.menuItems.Values.Where(i => i.ParentId == id).ToList())
            {
                foreach (var descendant in this.GetSubtreeIds(child.Id))
                {
                    yield return descendant;
                }
            }
        }

        private IEnumerable<TooltipData> GetLines(ClientCompositionContext context, bool withDescription)
        {
            var entity = context?.Entity;
            if (entity == null)
            {
                yield break;
            }

            yield return new TooltipData { Name = nameof(entity.Name), Value = entity.Name };
            if (withDescription && !string.IsNullOrEmpty(entity.Description))
            {
                yield return new TooltipData { Name = nameof(entity.Description), Value = entity.Description };
            }

            var timeContext = context.TimeContext ?? new TimeContext();
            foreach (var (name, timeSeries) in TimeSeriesSamples.GetScalarTimeSeriesProperties(entity))
            {
                DataSample<double> sample = TimeSeriesSamples.LastAtOrBefore(timeSeries, timeContext.QueryTime, timeContext.FilterDataWithArrivalTime);
                string value = sample == null || sample.IsMissing
                    ? string.Empty
                    : new ClientFormattedDoubleValue(this.converter.GetFormattedDataSample(timeSeries.Quantity, sample)).FullValue;
                yield return new TooltipData { Name = name, Value = value };
            }
        }

        // Seed: {"menuItems":[{... "children":[...]}], "views":{"<viewId>": {view JSON} or "view JSON text"}}.
        private void LoadSeed()
        {
            string directory = InfluxEnvironment.DataDirectory;
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            string path = Path.Combine(directory, "Client", SeedFileName);
            if (!File.Exists(path))
            {
                return;
            }

            var root = JObject.Parse(File.ReadAllText(path));
            var items = root["menuItems"]?.ToObject<MainMenuItem[]>() ?? Array.Empty<MainMenuItem>();
            this.AddSeedItems(items, null);

            if (root["views"] is JObject seededViews)
            {
                foreach (var view in seededViews.Properties())
                {
                    this.views[Guid.Parse(view.Name)] = view.Value.Type == JTokenType.String ? (string)view.Value : view.Value.ToString();
                }
            }
        }

        private void AddSeedItems(IEnumerable<MainMenuItem> items, Guid? parentId)
        {
            foreach (var item in items.Where(i => i != null))
            {
                if (item.Id == Guid.Empty)
                {
                    item.Id = Guid.NewGuid();
                }

                if (parentId != null)
                {
                    item.ParentId = parentId;
                }

                this.StoreItem(item);
                this.AddSeedItems(item.Children ?? Array.Empty<MainMenuItem>(), item.Id);
            }
        }
    }
}
