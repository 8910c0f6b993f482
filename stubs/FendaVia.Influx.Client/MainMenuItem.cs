// Stand-in for the platform's main menu model (menu entries, views attached to them, localized titles).
using System.Globalization;
using FendaVia.Em2s;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class LocalizableTextItem
    {
        // Culture name, e.g. "fr-FR"; empty for the invariant text.
        public string Language { get; set; }

        public string Text { get; set; }
    }

    public class MainMenuItem
    {
        public MainMenuItem()
        {
        }

        public MainMenuItem(Guid id, LocalizableString title, LocalizableString description)
        {
            this.Id = id;
            this.Title = title is null ? null : (string)title;
            this.Description = description is null ? null : (string)description;
            this.LocalizableTitle = LocalizeTitle(this.Title);
        }

        public Guid Id { get; set; }

        public string Title { get; set; }

        [JsonProperty]
        public LocalizableTextItem[] LocalizableTitle { get; internal set; }

        public string Description { get; set; }

        public int Order { get; set; }

        public string IconName { get; set; }

        public string[] Roles { get; set; }

        public Guid? ParentId { get; set; }

        public string RestrictedToProfiles { get; set; }

        public Guid? ViewId { get; set; }

        public string RouterLink { get; set; }

        public string ExternalUrl { get; set; }

        public MainMenuItem[] Children { get; set; }

        internal static LocalizableTextItem[] LocalizeTitle(string title)
        {
            return title is null
                ? Array.Empty<LocalizableTextItem>()
                : new[] { new LocalizableTextItem { Language = CultureInfo.CurrentUICulture.Name, Text = title } };
        }

        internal MainMenuItem CopyWithoutChildren()
        {
            var copy = (MainMenuItem)this.MemberwiseClone();
            copy.Children = null;
            return copy;
        }
    }
}
