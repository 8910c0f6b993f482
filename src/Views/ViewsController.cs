/*
 * Serves view JSON definitions, entity details, tooltips and labels, and menu administration over
 * HTTP. A view's content comes from a local "<id>.json" file under the data directory's Client
 * folder when one exists. Otherwise the id is parsed as a GUID and the content is fetched from the
 * client service. The content is then rewritten by a chain of JObject passes before being returned
 * as UTF-8 JSON. When the optional scenario view service is present, it adapts content and entity
 * details for the requested simulation ids. Menu endpoints search the two-level menu tree
 * (top-level items plus their Children) and pass saves, deletes and moves to the client service.
 */
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Scenario;

using FendaVia.Influx.WebApi.Settings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi.Views
{
    [Microsoft.AspNetCore.Mvc.Route("api/views")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class ViewsController : ControllerBase
    {
        /// <summary>
        /// Used for admin item output: with TypeNameHandling.Auto the JSON gets a $type marker
        /// whenever the runtime type (EditViewItem or EditMenuItem) differs from the declared
        /// EditItem, and property names are camel-cased.
        /// </summary>
        private readonly JsonSerializerSettings serializerSettings;
        private readonly IClientService clientService;
        private readonly IExecutionEntityStore entityStore;
        /// <summary>
        /// May be null; every method that uses it checks first, and either skips the adaptation
        /// step or returns an empty configuration.
        /// </summary>
        private readonly IScenarioViewService scenarioViewService;

        /// <summary>
        /// Client service and entity store are required and rejected with ArgumentNullException;
        /// the scenario service defaults to null so the controller can be built without it.
        /// </summary>
        public ViewsController(IClientService clientService, IExecutionEntityStore entityStore, IScenarioViewService scenarioViewService = null)
        {
            this.clientService = clientService ?? throw new System.ArgumentNullException(nameof(clientService));
            this.entityStore = entityStore ?? throw new System.ArgumentNullException(nameof(entityStore));
            this.scenarioViewService = scenarioViewService;
            this.serializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        /// <summary>
        /// Returns an empty configuration when no scenario service is registered or the view
        /// content is blank; otherwise the raw content, without the JSON rewriting GetView applies,
        /// goes to the scenario service.
        /// </summary>
        [HttpGet("scenario-configuration")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public DashboardScenarioConfiguration GetScenarioConfiguration([FromQuery] string viewid)
        {
            if (this.scenarioViewService == null)
            {
                return new DashboardScenarioConfiguration();
            }

            // GetLocalViewPath yields null for ids resolving outside the Client folder and
            // File.Exists(null) is false, so such ids fall through to GUID parsing, which rejects
            // non-GUID text.
            string fullName = GetLocalViewPath(viewid);
            string content;

            if (System.IO.File.Exists(fullName))
            {
                content = System.IO.File.ReadAllText(fullName);
            }
            else
            {
                Guid id = WebServiceValidationHelper.ParseGuidId(viewid, nameof(viewid));
                content = this.clientService.GetViewContent(id);
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new DashboardScenarioConfiguration();
            }

            return this.scenarioViewService.GetDashboardScenarioConfiguration(content);
        }

        [HttpPost]
        [Route("content")]
        public async Task<FileResult> GetView([FromQuery] string viewid, [FromBody] MultiScenarioQueryOptions options)
        {
            string content;
            string fullName = GetLocalViewPath(viewid);

            if (System.IO.File.Exists(fullName))
            {
                content = System.IO.File.ReadAllText(fullName);
            }
            else
            {
                Guid id = WebServiceValidationHelper.ParseGuidId(viewid, nameof(viewid));
                content = this.clientService.GetViewContent(id);
                // Flattens one level of nesting, each parent followed by its children, e.g. parent
                // P with children A and B gives P, A, B. The first entry whose ViewId matches is
                // used; when none matches, menu is null and the title passed on is null.
                var menu = this.clientService.GetMenuItems(false).SelectMany(m => m.Children == null ? new[] { m } : m.Children.Prepend(m)).FirstOrDefault(m => m.ViewId == id);
                content = GetUpdatedJsonViewContent(content, menu?.Title);
                content = ReplaceHierarchyWithPlatformName(content);
            }

            content = ReplaceScalarTimeSeriesDataSource(content);

            if (this.scenarioViewService != null)
            {
                content = await this.scenarioViewService.AdaptContentAsync(content, options.SimulationIds);
            }

            // The final string is encoded as UTF-8 bytes and sent as a file result typed
            // application/json.
            return File(Encoding.UTF8.GetBytes(content), "application/json");
        }

        [HttpPost]
        [Route("entityDetails")]
        public async Task<EntityDetails> GetEntityDetails([FromQuery] string entity, [FromBody] MultiScenarioQueryOptions options)
        {
            Guid id = WebServiceValidationHelper.ParseGuidId(entity, nameof(entity));
            var context = new ClientCompositionContext(
                this.entityStore.GetEntity<InfluxEntity>(id),
                new TimeContext { Time = DateTime.UtcNow },
                this.entityStore);
            EntityDetails entityDetails = this.clientService.GetEntityDetails(context);

            if (this.scenarioViewService != null)
            {
                await this.scenarioViewService.AdaptEntityDetailsAsync(entityDetails, options.SimulationIds);
            }

            return entityDetails;
        }

        [HttpPost]
        [Route("entityTooltip")]
        public EntityTooltip[] GetEntityTooltip([FromBody] EntityTooltipQuery query)
        {
            WebServiceValidationHelper.IsNotNull(query, nameof(query));
            WebServiceValidationHelper.IsNotNull(query.TimeContext, nameof(TimeContext));
            WebServiceValidationHelper.IsNotNull(query.EntitiesIds, nameof(query.EntitiesIds));
            List<EntityTooltip> entityTooltips = new List<EntityTooltip>();
            foreach (Guid entityId in query.EntitiesIds)
            {
                InfluxEntity entity = this.entityStore.GetEntity<InfluxEntity>(entityId);
                var context = new ClientCompositionContext(entity, query.TimeContext, this.entityStore);
                entityTooltips.Add(new EntityTooltip(entity, this.clientService.GetClientTooltip(context)));
            }

            return entityTooltips.ToArray();
        }

        [HttpPost]
        [Route("entityLabels")]
        public EntityTooltip[] GetEntityLabels([FromBody] EntityTooltipQuery query)
        {
            WebServiceValidationHelper.IsNotNull(query, nameof(query));
            WebServiceValidationHelper.IsNotNull(query.TimeContext, nameof(TimeContext));
            WebServiceValidationHelper.IsNotNull(query.EntitiesIds, nameof(query.EntitiesIds));
            return this.GetMapLabels(query.EntitiesIds, query.TimeContext);
        }

        /// <summary>
        /// Admin menu action to get the json definition of a view
        /// </summary>
        /// <param name="viewid">Guid of the view</param>
        [HttpGet]
        [Route("admin/content")]
        public FileResult AdminGetView(string viewid)
        {
            // Unlike GetView, no menu title or designer flags are written and no scenario
            // adaptation is applied; only service content gets the hierarchy prefix, while both
            // sources get the data source rename.
            string content;
            string fullName = GetLocalViewPath(viewid);

            if (System.IO.File.Exists(fullName))
            {
                content = System.IO.File.ReadAllText(fullName);
            }
            else
            {
                Guid id = WebServiceValidationHelper.ParseGuidId(viewid, nameof(viewid));
                content = this.clientService.GetViewContent(id);
                content = ReplaceHierarchyWithPlatformName(content);
            }
            content = ReplaceScalarTimeSeriesDataSource(content);
            return File(Encoding.UTF8.GetBytes(content), "application/json");
        }

        /// <summary>
        /// Save menu item content.
        /// </summary>
        [HttpPost]
        [Route("admin/content")]        
        [Grant("WorkspacePublicViewsEdition")]
        public void AdminSaveView(string viewId, [FromBody] EditViewItem viewItem)
        {
            string fullName = GetLocalViewPath(viewId);

            // An existing local file for the id blocks the save with InvalidOperationException
            // before any GUID parsing.
            if (System.IO.File.Exists(fullName))
            {
                throw new InvalidOperationException("Save view is not allowed on local file");
            }

            Guid id = WebServiceValidationHelper.ParseGuidId(viewId, nameof(viewId));
            // The view must belong to an item in the flattened menu (parents and their children),
            // otherwise the save is refused.
            var item = this.clientService.GetMenuItems(false).SelectMany(m => m.Children == null ? new[] { m } : m.Children.Prepend(m)).FirstOrDefault(m => m.ViewId == id);
            if (item == null)
            {
                throw new InvalidOperationException($"The view {viewId} does not exist.");
            }
            // Removing the top-level "name" keeps the stored JSON free of the title that GetView
            // writes in from the menu item on each read; content that is not a JSON object makes
            // JObject.Parse throw.
            JObject jViewItem = JObject.Parse(viewItem.Content);
            jViewItem.Remove("name");
            string viewContent = jViewItem.ToString();

            this.clientService.SaveView(item, viewContent);
        }

        /// <summary>
        /// Returns the full menu hierarchy as query to an Admin (no security for the moment).
        /// </summary>
        /// <returns>Admin items</returns>
        [HttpGet]
        [Route("admin/menuitems")]
        public MainMenuItem[] GetMainMenuItems()
        {
            MainMenuItem[] inheritItems = this.clientService.GetMenuItems(true);
            // Keeps only items that are nobody's child. E.g. items P and A with P.Children = [A]
            // give [P], with A reachable through P. Each item is checked against the whole child
            // list.
            var children = inheritItems.Where(x => x.Children != null).SelectMany(x => x.Children).ToList();
            List<MainMenuItem> result = new List<MainMenuItem>();
            inheritItems.ToList().ForEach(x =>
            {
                if (!children.Any(c => c.Id == x.Id))
                {
                    result.Add(x);
                }
            });
            return result.ToArray();
        }

        [HttpGet]
        [Route("admin/menuitems/{id}")]
        public ActionResult<EditItem> GetMenuItem(string id)
        {
            // Searches the top level first, then the children of every item; SingleOrDefault
            // throws if an id appears twice at the searched level. A view-linked item is returned
            // as EditViewItem carrying its content, any other item as EditMenuItem, both
            // serialized as EditItem so the output carries its $type marker.
            Guid menuId = WebServiceValidationHelper.ParseGuidId(id, "id");
            var menuItems = this.clientService.GetMenuItems(false).ToList();
            var item = menuItems.SingleOrDefault(i => i.Id == menuId);

            if (item == null)
            {
                item = menuItems.Where(x => x.Children != null).SelectMany(x => x.Children).ToList().SingleOrDefault(x => x.Id == menuId);

                if (item == null)
                {
                    throw new InvalidOperationException($"The item {id} does not exist.");
                }
            }

            if (item.ViewId != null)
            {
                string content = this.clientService.GetViewContent(item.ViewId.Value);
                return this.Content(JsonConvert.SerializeObject(new EditViewItem(item, content), typeof(EditItem), serializerSettings), "application/json; charset=utf-8");
            }
            else
            {
                return this.Content(JsonConvert.SerializeObject(new EditMenuItem(item), typeof(EditItem), serializerSettings), "application/json; charset=utf-8");
            }
        }

        [HttpPost]
        [Route("admin/menuitems")]
        [Grant("WorkspacePublicViewsEdition")]
        public void SaveMenuItem([FromBody] EditItem item)
        {
            // A missing Id gets a fresh GUID, written back onto the incoming item, so the new
            // MainMenuItem is built with it.
            ValidationHelper.IsNotNull(item, null);

            if (item.Id == null)
            {
                item.Id = System.Guid.NewGuid();
            }

            MainMenuItem menuItem = new MainMenuItem(item.Id.Value, LocalizableString.FromString(item.Title), LocalizableString.FromString(item.Description))
            {
                Roles = item.Roles,
                IconName = item.IconName,
                Order = item.Order,
                ParentId = item.ParentId
            };

            // The concrete type decides the save. View items keep ViewId and profile restrictions
            // and are stored with their content through SaveView. Navigation items take the link
            // fields and go through SaveMenuItem. Any other EditItem subtype throws
            // NotImplementedException.
            if (item is EditViewItem viewItem)
            {
                menuItem.ViewId = viewItem.ViewId;
                menuItem.RestrictedToProfiles = viewItem.RestrictedToProfiles;
                this.clientService.SaveView(menuItem, viewItem.Content);
            }
            else if (item is EditMenuItem navigationItem)
            {
                menuItem.RouterLink = navigationItem.RouterLink;
                menuItem.ExternalUrl = navigationItem.ExternalUrl;
                this.clientService.SaveMenuItem(menuItem);
            }
            else
            {
                throw new NotImplementedException($"Not supported type {item.GetType().Name}");
            }
        }

        [HttpDelete]
        [Route("admin/menuitems/{id}")]
        [Grant("WorkspacePublicViewsEdition")]
        public void DeleteMenuItem(string id)
        {
            ValidationHelper.IsNotNull(id, null);
            Guid itemId = WebServiceValidationHelper.ParseGuidId(id, "id");
            // Same two-step lookup as GetMenuItem, fetching the menu again for the child search;
            // an unknown id throws InvalidOperationException before anything is deleted.
            var item = this.clientService.GetMenuItems(false).ToList().SingleOrDefault(x => x.Id == itemId);
            if (item == null)
            {
                item = this.clientService.GetMenuItems(false).Where(x => x.Children != null).SelectMany(x => x.Children).SingleOrDefault(x => x.Id == itemId);
                if (item == null)
                {
                    throw new InvalidOperationException($"The item {id} does not exist.");
                }
            }

            this.clientService.DeleteMenuItem(item);
        }

        [HttpGet]
        [Route("admin/create/view")]
        [Grant("WorkspacePublicViewsEdition")]
        public ActionResult<EditItem> CreateNewView()
        {
            // Returns only a blank template with a new GUID; nothing is stored until SaveMenuItem
            // receives it.
            return this.Content(
                JsonConvert.SerializeObject(new EditViewItem() { Id = System.Guid.NewGuid() }, typeof(EditItem), serializerSettings),
                "application/json; charset=utf-8");
        }

        [HttpGet]
        [Route("admin/create/menu")]
        [Grant("WorkspacePublicViewsEdition")]
        public ActionResult<EditItem> CreateNewMenuItem()
        {
            // Navigation counterpart of CreateNewView, likewise stateless.
            return this.Content(
                JsonConvert.SerializeObject(new EditMenuItem() { Id = System.Guid.NewGuid() }, typeof(EditItem), serializerSettings),
                "application/json; charset=utf-8");
        }

        [HttpPost]
        [Route("admin/menuitems/move")]
        [Grant("WorkspacePublicViewsEdition")]
        public void MoveMenuItem(MoveMenuItemOptions moveMenuItemOptions)
        {
            // The item id goes through the validation helper. A null or empty ParentId or Previous
            // becomes null, and any other text is parsed with Guid.Parse, which throws
            // FormatException on invalid input.
            Guid itemId = WebServiceValidationHelper.ParseGuidId(moveMenuItemOptions.Id, "id");

            Guid? parentId = null;
            if (!string.IsNullOrEmpty(moveMenuItemOptions.ParentId))
            {
                parentId = Guid.Parse(moveMenuItemOptions.ParentId);
            }

            Guid? previousId = null;
            if (!string.IsNullOrEmpty(moveMenuItemOptions.Previous))
            {
                previousId = Guid.Parse(moveMenuItemOptions.Previous);
            }

            // Top level first, then children, as in DeleteMenuItem; the resolved item and the two
            // optional ids are passed unchanged to the client service.
            var item = this.clientService.GetMenuItems(false).ToList().SingleOrDefault(x => x.Id == itemId);
            if (item == null)
            {
                item = this.clientService.GetMenuItems(false).Where(x => x.Children != null).SelectMany(x => x.Children).SingleOrDefault(x => x.Id == itemId);
                if (item == null)
                {
                    throw new InvalidOperationException($"The item {moveMenuItemOptions.Id} does not exist.");
                }
            }

            this.clientService.MoveMenuItem(item, parentId, previousId);
        }

        /// <summary>
        /// Returns one label entry per id, in input order, each built with the shared time context
        /// and the entity store.
        /// </summary>
        internal EntityTooltip[] GetMapLabels(IEnumerable<Guid> entitiesIds, TimeContext timeContext)
        {
            List<EntityTooltip> entityTooltips = new List<EntityTooltip>();
            foreach (Guid entityId in entitiesIds)
            {
                InfluxEntity entity = this.entityStore.GetEntity<InfluxEntity>(entityId);
                var context = new ClientCompositionContext(entity, timeContext, this.entityStore);
                entityTooltips.Add(new EntityTooltip(entity, this.clientService.GetClientLabels(context)));
            }

            return entityTooltips.ToArray();
        }

        private static string GetLocalViewPath(string viewid)
        {
            // The separator-terminated prefix stops a sibling such as "ClientX" from matching.
            // E.g. viewid "../x" resolves to DataDirectory/x.json, which lacks the "Client/"
            // prefix, so null is returned; the comparison is ordinal.
            string baseDirectory = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, "Client"));
            string fullName = Path.GetFullPath(Path.Combine(baseDirectory, $"{viewid}.json"));
            string prefix = Path.EndsInDirectorySeparator(baseDirectory) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
            return fullName.StartsWith(prefix, StringComparison.Ordinal) ? fullName : null;
        }

        private static string ReplaceHierarchyWithPlatformName(string viewContent)
        {
            var jViewContent = JObject.Parse(viewContent);
            // Every hierarchy value found at any depth under pages is prefixed with "UD" unless it
            // already starts with it, e.g. "Network" becomes "UDNetwork" while "UDNetwork" stays.
            // ToList collects the matches before any token is replaced.
            foreach (var hierarchyToken in jViewContent.SelectTokens("$.pages..hierarchy").ToList())
            {
                string hierarchy = hierarchyToken.ToString();
                if (!hierarchy.StartsWith("UD"))
                {
                    hierarchyToken.Replace("UD" + hierarchy);
                }
            }
            return jViewContent.ToString();
        }

        private static string GetUpdatedJsonViewContent(string viewContent, string title)
        {
            JObject jsonModel = JObject.Parse(viewContent);
            // Overwrites any existing top-level "name" with the menu title.
            jsonModel["name"] = title;
            var tokens = jsonModel.SelectTokens("$.pages..widgets..configuration.chartConfiguration.groups..series");
            // SelectMany walks the children of each matched series token, each cast to JObject, so
            // series must be arrays of objects. JsonHelper.SetFieldIfNotDefined receives
            // showInDesigner with true.
            tokens.SelectMany(x => x).ToList().ForEach(x => JsonHelper.SetFieldIfNotDefined((JObject)x, "showInDesigner", true));

            return jsonModel.ToString();
        }

        private static string ReplaceScalarTimeSeriesDataSource(string viewContent)
        {
            JObject jViewContent = JObject.Parse(viewContent);
            var tokens = jViewContent.SelectTokens("$..dataSource");
            // Each dataSource value's children are cast to JProperty, so dataSource values must be
            // objects. A property whose value text is exactly "ScalarTimeSeriesDataSource" is
            // replaced, e.g. {"dataSource":{"type":"ScalarTimeSeriesDataSource"}} becomes type
            // "UDScalarTimeSeriesDataSource"; other values are untouched.
            tokens.SelectMany(x => x).ToList().ForEach(x =>
            {
                JProperty property = (JProperty)x;
                if (property.Value.ToString() == "ScalarTimeSeriesDataSource")
                {
                    property.Value = new JValue("UDScalarTimeSeriesDataSource");
                }
            });

            return jViewContent.ToString();
        }
    }
}
