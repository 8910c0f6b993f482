using FendaVia.Influx.Client;

using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    public class ClientMainMenuItem
    {
        public ClientMainMenuItem()
        {
        }

        /// <summary>
        /// Converts ids to strings; Permissions, RestrictedToProfil and Children are not copied and
        /// stay null.
        /// </summary>
        public ClientMainMenuItem(MainMenuItem menu)
        {
            Id = menu.Id.ToString();
            Title = menu.Title;
            LocalizableTitle = menu.LocalizableTitle;
            Description = menu.Description;
            Order = menu.Order;
            IconName = menu.IconName;
            Roles = menu.Roles;
            ViewId = menu.ViewId.ToString();
            RouterLink = menu.RouterLink;
            ExternalUrl = menu.ExternalUrl;
        }

        [DataMember]
        public string? Id { get; set; }

        /// <summary>
        /// The title of the menu item, as shown in the menu
        /// </summary>
        [DataMember]
        public string? Title { get; set; }

        /// <summary>
        /// The localizable title when multilanguage is available
        /// </summary>
        [DataMember]
        public LocalizableTextItem[]? LocalizableTitle { get; set; }

        [DataMember]
        public string? Description { get; set; }

        /// <summary>
        /// The order of the menu item in the displayed menu.
        /// </summary>
        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public string? IconName { get; set; }

        /// <summary>
        /// All the roles that are allowed to see that menu item
        /// </summary>
        [DataMember]
        public string[]? Roles { get; set; }

        /// <summary>
        /// All the permissions that are allowed to see that menu item
        /// </summary>
        [DataMember]
        public string[]? Permissions { get; set; }

        /// <summary>
        /// The view to display when the menu is pressed
        /// </summary>
        [DataMember]
        public string? ViewId { get; set; }

        /// <summary>
        /// If <see cref="ViewId"/> is not set, the Client will change the current route using that value
        /// </summary>
        [DataMember]
        public string? RouterLink { get; set; }

        /// <summary>
        /// If <see cref="ViewId"/> and <see cref="RouterLink"/> are not set, the Client will open that url
        /// </summary>
        [DataMember]
        public string? ExternalUrl { get; set; }

        /// <summary>
        /// The menu will only be availlable under url path corresponding to these profiles:
        ///     - tablets
        ///     - mobiles
        ///     - phones
        ///     - desktop
        /// If empty, the menu will be available under all path
        /// </summary>
        [DataMember]
        public string[]? RestrictedToProfil { get; set; }

        /// <summary>
        /// The children items
        /// </summary>
        [DataMember]
        public ClientMainMenuItem[]? Children { get; set; }
    }

    public static class ClientMainMenuItemExtensions
    {
        /// <summary>
        /// Blank or whitespace values count as absent in all three checks.
        /// </summary>
        public static bool IsRouterLink(this ClientMainMenuItem clientMenuItem)
        {
            return !string.IsNullOrWhiteSpace(clientMenuItem.RouterLink);
        }

        public static bool IsExternalUrl(this ClientMainMenuItem clientMenuItem)
        {
            return !string.IsNullOrWhiteSpace(clientMenuItem.ExternalUrl);
        }

        public static bool HasViewId(this ClientMainMenuItem clientMenuItem)
        {
            return !string.IsNullOrWhiteSpace(clientMenuItem.ViewId);
        }
    }
}
