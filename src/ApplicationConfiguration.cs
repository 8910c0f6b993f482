using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using FendaVia.Influx.Client;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Application settings sent to the client; Merge overlays optional file settings on these
    /// defaults.
    /// </summary>
    public class ApplicationConfiguration
    {
        public ApplicationConfiguration()
        {
            // settings via initialization to avoid warnings
            this.ProductSuiteName = "Aquadvanced";
            this.ProductBrandName = "Urban Drainage";
        }

        /// <summary>
        ///     The product suite name which is independent of customer
        /// </summary>
        [DataMember]
        public string ProductSuiteName { get; set; } = null!;

        /// <summary>
        ///     The product brand name which is ajusted to the customer
        /// </summary>
        [DataMember]
        public string ProductBrandName { get; set; } = null!;

        /// <summary>
        /// Null-forgiving initializer on a nullable property leaves it null until a logo is merged.
        /// </summary>
        [DataMember]
        public string? ProductLogo { get; set; } = null!;


        [DataMember]
        public MapConfiguration? Map { get; set; }

        [DataMember]
        public ChartConfiguration Chart { get; set; } = null!;

        [DataMember]
        public ClientMainMenuItem[]? MenuItems { get; set; }

        [DataMember]
        public ClientColorScale[] ColorScales { get; set; } = null!;


        /// <summary>
        /// Null settings leave everything unchanged; blank strings in settings never override
        /// current names or logo.
        /// </summary>
        public void Merge(User user, ApplicationConfiguration? settings, IAuthorizationChecker authorizationChecker)
        {
            if (settings == null)
            {
                return;
            }

            ProductLogo = !string.IsNullOrWhiteSpace(settings.ProductLogo) ? settings.ProductLogo : ProductLogo;
            ProductSuiteName = !string.IsNullOrWhiteSpace(settings.ProductSuiteName) ? settings.ProductSuiteName : ProductSuiteName;
            ProductBrandName = !string.IsNullOrWhiteSpace(settings.ProductBrandName) ? settings.ProductBrandName : ProductBrandName;

            // Only background layers are taken from the settings map; Map must already be non-null
            // here or this throws.
            if (settings.Map?.BackgroundLayers != null)
            {
                Map!.BackgroundLayers = settings.Map.BackgroundLayers;
            }

            // Chart is replaced wholesale, not merged per series.
            if (settings.Chart != null)
            {
                Chart = settings.Chart;
            }

            // Menu items are merged with, not replacing, the current MenuItems, which must be
            // non-null.
            if (settings.MenuItems != null)
            {
                MenuItems = PrepareMainMenuItems(settings.MenuItems, user, authorizationChecker);
            }
        }

        /// <summary>
        /// Filters the provided menu items based on the user’s assigned roles.
        /// </summary>
        /// <remarks>This method evaluates the access control rules for each menu item, including any
        /// nested child items, and removes those that the user is not authorized to access according to their roles.
        /// If a menu item specifies roles and the user does not have a matching role, the item is excluded from the
        /// result set. If no roles are specified, the item is not filtered by role.</remarks>
        /// <param name="user">The user whose roles are used to determine which menu items are accessible.</param>
        /// <param name="items">An array of menu items to be filtered according to the user’s roles.</param>
        /// <returns>An enumerable collection of menu items that are accessible to the specified user, filtered according to
        /// their roles.</returns>
        internal static IEnumerable<ClientMainMenuItem> FilterUsingUserRoles(User user, ClientMainMenuItem[] items, IAuthorizationChecker authorizationChecker)
        {
            List<ClientMainMenuItem> result = [];

            foreach (ClientMainMenuItem item in items)
            {
                ClientMainMenuItem clientMainMenuItem = new()
                {
                    Id = item.Id,
                    Description = item.Description,
                    ExternalUrl = item.ExternalUrl,
                    IconName = item.IconName,
                    LocalizableTitle = item.LocalizableTitle,
                    Order = item.Order,
                    Roles = item.Roles,
                    RouterLink = item.RouterLink,
                    Title = item.Title,
                    ViewId = item.ViewId,
                };

                // Children are filtered first, so a hidden parent discards its already filtered
                // children too.
                if (item.Children != null)
                {
                    clientMainMenuItem.Children = FilterUsingUserRoles(user, item.Children, authorizationChecker).ToArray();
                }

                // Users with public view edition permission see every item regardless of roles;
                // the permission check runs synchronously once per item.
                if (authorizationChecker.HasProfilePermission(PlatformHierarchicalPermissions.WorkspacePublicViewsEdition).ConfigureAwait(false).GetAwaiter().GetResult() == false)
                {
                    // Items with null or empty roles are visible to everyone.
                    if (item.Roles != null && item.Roles.Length > 0)
                    {
                        bool userHasTheRightRole = item.Roles.Any(itemRole => user.Roles.Any(userRole => userRole == itemRole));
                        if (!userHasTheRightRole)
                        {
                            continue;
                        }
                    }
                }

                result.Add(clientMainMenuItem);
            }

            return result;
        }

        /// <summary>
        /// Loads menu items from the client service and keeps those the user may see.
        /// </summary>
        internal static ClientMainMenuItem[] GetMainMenuItems(IClientService clientService, User user, IAuthorizationChecker authorizationChecker)
        {
            MainMenuItem[] dbMenuItems = clientService.GetMenuItems(true);
            return FilterUsingUserRoles(user, dbMenuItems, authorizationChecker).ToArray();
        }

        /// <summary>
        /// Filters the specified menu items based on the user's assigned roles and returns those accessible to the
        /// user.
        /// </summary>
        /// <param name="user">The user whose roles are used to determine menu item access.</param>
        /// <param name="items">An array of main menu items to be filtered according to the user's roles.</param>
        /// <returns>An enumerable collection of client main menu items that are accessible to the specified user.</returns>
        private static IEnumerable<ClientMainMenuItem> FilterUsingUserRoles(User user, MainMenuItem[] items, IAuthorizationChecker authorizationChecker)
        {
            foreach (MainMenuItem item in items)
            {
                ClientMainMenuItem clientMainMenuItem = new(item);

                if (item.Children != null)
                {
                    clientMainMenuItem.Children = FilterUsingUserRoles(user, item.Children, authorizationChecker).ToArray();
                }

                if (authorizationChecker.HasProfilePermission(PlatformHierarchicalPermissions.WorkspacePublicViewsEdition).ConfigureAwait(false).GetAwaiter().GetResult() == false)
                {
                    if (item.Roles != null && item.Roles.Length > 0)
                    {
                        bool userIsAllowed = item.Roles.Any(menuRole => user.Roles.Any(userRole => userRole == menuRole));
                        if (!userIsAllowed)
                        {
                            continue;
                        }
                    }
                }

                yield return clientMainMenuItem;
            }
        }

        /// <summary>
        /// Prepares the specified user's main menu items by combining custom settings with the default menu items and
        /// filtering according to user roles.
        /// </summary>
        /// <remarks>This method ensures that each menu item from the user's settings has an order value,
        /// assigning new unique order values as needed. The resulting menu items are filtered to include only those the
        /// user is authorized to view and are sorted first by title and then by order.</remarks>
        /// <param name="settingsMainMenuItems">An array of custom menu items provided by the user's settings. Each item must not be null and may include
        /// custom ordering.</param>
        /// <param name="user">The user whose permissions are used to filter and customize the menu items.</param>
        /// <returns>An array of ClientMainMenuItem objects representing the user's prepared main menu, filtered and ordered
        /// according to their roles and settings.</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if any item in the settings menu array is null.</exception>
        private ClientMainMenuItem[] PrepareMainMenuItems(ClientMainMenuItem[] settingsMainMenuItems, User user, IAuthorizationChecker authorizationChecker)
        {
            if (settingsMainMenuItems.Any(item => item == null))
            {
                throw new System.InvalidOperationException("No menu item can be null in application settings file.");
            }
            // This sequence is eager inside the filter, so the same instances are renumbered and
            // then appended.
            IEnumerable<ClientMainMenuItem> allowedSettingsMenuItems = FilterUsingUserRoles(user, settingsMainMenuItems, authorizationChecker);

            // Give a real Order number to each RDF menu item to be sure they are not all set to zero
            // as soon as they are merged with config file menu items when the config has order number.
            int lastItemOrder = 0;
            foreach (ClientMainMenuItem clientMainMenuItem in allowedSettingsMenuItems)
            {
                // A zero order becomes previous order plus one; a nonzero order resets the
                // counter, e.g. 0, 5, 0 becomes 1, 5, 6.
                if (clientMainMenuItem.Order == 0)
                {
                    clientMainMenuItem.Order = lastItemOrder + 1;
                    lastItemOrder++;
                }
                else
                {
                    lastItemOrder = clientMainMenuItem.Order;
                }
            }

            List<ClientMainMenuItem> menusToAdd = [.. MenuItems!];
            menusToAdd.AddRange(allowedSettingsMenuItems);
            // The second OrderBy replaces the first, so the final sort is by Order only, ties
            // keeping their list order.
            return [.. menusToAdd.OrderBy(i => i.Title).OrderBy(i => i.Order)];
        }
    }
}
