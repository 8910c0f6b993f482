/*
 * Serializable data-contract models for editing menu entries, each built from a MainMenuItem. The
 * abstract base copies the fields shared by every entry. One subclass adds a router link and an
 * external URL, and the other adds content and a view identifier. The read-only Type member tells
 * a client which subclass it received.
 */
using FendaVia.Influx.Client;
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Views
{
    [DataContract(Name = "EditItem", Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public abstract class EditItem
    {
        public EditItem()
        {

        }

        /// <summary>
        /// Subclass constructors chain here first, so the shared fields are already set before they
        /// add their own.
        /// </summary>
        protected EditItem(MainMenuItem item)
        {
            Id = item.Id;
            Title = item.Title;
            Description = item.Description;
            Order = item.Order;
            IconName = item.IconName;
            Roles = item.Roles;
            ParentId = item.ParentId;
            RestrictedToProfiles = item.RestrictedToProfiles;
        }

        [DataMember]
        public Guid? Id { get; set; }

        /// <summary>
        /// Computed from the runtime class and has no setter, so an EditViewItem always reports
        /// "EditViewItem" here.
        /// </summary>
        [DataMember]
        public string Type => GetType().Name;

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public string IconName { get; set; }

        [DataMember]
        public string[] Roles { get; set; }

        [DataMember]
        public Guid? ParentId { get; set; }

        [DataMember]
        public string RestrictedToProfiles { get; set; }
    }

    /// <summary>
    /// Uses the same contract name and namespace as the base and EditViewItem, so all three
    /// serialize under "EditItem".
    /// </summary>
    [DataContract(Name = "EditItem", Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class EditMenuItem : EditItem
    {
        public EditMenuItem()
        {

        }

        public EditMenuItem(MainMenuItem item)
            : base(item)
        {
            RouterLink = item.RouterLink;
            ExternalUrl = item.ExternalUrl;
        }

        [DataMember]
        public string RouterLink { get; set; }

        [DataMember]
        public string ExternalUrl { get; set; }
    }

    [DataContract(Name = "EditItem", Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class EditViewItem : EditItem
    {
        public EditViewItem()
        {

        }

        public EditViewItem(MainMenuItem item, string content)
            : base(item)
        {
            // Content comes from the caller, not from the menu item.
            Content = content;

            // When the item has no view identifier, ViewId is left at Guid.Empty because this
            // property is not nullable.
            if (item.ViewId.HasValue)
            {
                ViewId = item.ViewId.Value;
            }
        }

        /// <summary>
        /// Acces the view identifier.
        /// </summary>
        [DataMember(Name = "viewId")]
        public Guid ViewId { get; set; }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>
        /// The content.
        /// </value>
        [DataMember]
        public string Content { get; set; }
    }
}
