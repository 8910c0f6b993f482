/*
 * Maps flux diagram data between stored models and the serializable shapes sent to clients, as
 * extension methods. The diagram, background and document mappings chain into each other, and each
 * of them returns null for null input, so a missing nested part stays null instead of throwing.
 * The admin mappings copy only id, name, description and parents; diagram content travels through
 * the view item and the content mappings.
 */
#region Namespaces
using FendaVia.Influx.DataServices;
using FendaVia.Influx.SpecializedRepositories;
#endregion Namespaces

namespace FendaVia.Influx.WebApi.FluxDiagram
{
    /// <summary>
    /// Converts internal models to serializable models.
    /// </summary>
    public static class FluxDiagramConverter
    {
        #region Public methods
        /// <summary>
        /// To the admin view item.
        /// </summary>
        /// <param name="item">The item.</param>
        public static FluxDiagramAdminViewItem ToAdminViewItem(this FluxDiagramItem item)
        {
            // Expects a non-null item, since its members are read without a check; the diagram is
            // not carried into the admin view.
            return new FluxDiagramAdminViewItem
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                Parents = item.Parents,
            };
        }

        /// <summary>
        /// To the view item.
        /// </summary>
        /// <param name="itemWithPermission">The item with permission.</param>
        public static FluxDiagramViewItem ToViewItem(this FluxDiagramItemWithPermission itemWithPermission)
        {
            // A permission record without an item still yields a view item that carries only the
            // permission flags, with id, name and the other item fields left at their defaults;
            // Permission must be non-null in both branches.
            if (null == itemWithPermission.Item)
            {
                return new FluxDiagramViewItem
                {
                    CanView = itemWithPermission.Permission.CanView,
                    CanManage = itemWithPermission.Permission.CanManage
                };
            }

            // Calling ToClient on a null Diagram does not throw: as an extension method it
            // receives null and returns null, which leaves Diagram null in the view item.
            return new FluxDiagramViewItem
            {
                Id = itemWithPermission.Item.Id,
                Name = itemWithPermission.Item.Name,
                Description = itemWithPermission.Item.Description,
                Parents = itemWithPermission.Item.Parents,
                Diagram = itemWithPermission.Item.Diagram.ToClient(),
                CanView = itemWithPermission.Permission.CanView,
                CanManage = itemWithPermission.Permission.CanManage
            };
        }

        /// <summary>
        /// Converts to model.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        public static Diagram ToModel(this ClientDiagram diagram)
        {
            // Null input gives null, and the nested Background.ToModel call handles a null
            // background the same way.
            if (diagram == null) return null;
            return new Diagram
            {
                Content = diagram.Content,
                Background = diagram.Background.ToModel()
            };
        }

        /// <summary>
        /// Converts to client.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        public static ClientDiagram ToClient(this Diagram diagram)
        {
            if (diagram == null) return null;
            return new ClientDiagram
            {
                Content = diagram.Content,
                Background = diagram.Background.ToClient()
            };
        }

        /// <summary>
        /// Converts to model.
        /// </summary>
        /// <param name="background">The background.</param>
        public static Background ToModel(this ClientBackground background)
        {
            // Client Left and Top become model X and Y, and ToClient on Background reverses this,
            // so a round trip keeps the position: Left 10, Top 20 gives X 10, Y 20, and back
            // again.
            if (background == null) return null;
            return new Background
            {
                X = background.Left,
                Y = background.Top,
                Height = background.Height,
                Width = background.Width,
                Document = background.Document.ToModel()
            };
        }

        /// <summary>
        /// Converts to model.
        /// </summary>
        /// <param name="document">The document.</param>
        public static Document ToModel(this ClientDocument document)
        {
            if (document == null) return null;
            // Client Content is stored as DocumentContent; the other fields keep their names.
            return new Document
            {
                DocumentContent = document.Content,
                Description = document.Description,
                FileName = document.FileName,
                Id = document.Id,
                MimeType = document.MimeType,
                ObjectId = document.ObjectId
            };
        }

        /// <summary>
        /// Converts to client.
        /// </summary>
        /// <param name="background">The background.</param>
        public static ClientBackground ToClient(this Background background)
        {
            if (background == null) return null;
            // The document goes back through the ClientDocument constructor, which is called only
            // when the model has a document.
            return new ClientBackground
            {
                Left = background.X,
                Top = background.Y,
                Height = background.Height,
                Width = background.Width,
                Document = background.Document == null ? null : new ClientDocument(background.Document)
            };
        }

        /// <summary>
        /// Converts to the item.
        /// </summary>
        /// <param name="item">The item.</param>
        public static FluxDiagramItem ToItem(this FluxDiagramAdminViewItem item)
        {
            // Inverse of ToAdminViewItem for the same four fields; no diagram is set on the
            // resulting item, and a non-null admin item is expected.
            return new FluxDiagramItem
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                Parents = item.Parents,
            };
        }
        #endregion Public methods
    }
}
