#region Namespaces
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.WebApi.FluxDiagram;
using System;
using System.Collections.Generic;
#endregion Namespaces

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Controller for manage fluxDiagram.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ControllerBase" />
    [Route("api/flux-diagram")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class FluxDiagramController : ControllerBase
    {
        #region Fields
        private readonly IFluxDiagramManager fluxDiagramManager;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="FluxDiagramController"/> class.
        /// </summary>
        /// <param name="fluxDiagramManager">The FluxDiagram manager.</param>
        public FluxDiagramController(IFluxDiagramManager fluxDiagramManager)
        {
            this.fluxDiagramManager = fluxDiagramManager;
        }
        #endregion Constructors

        #region Controller Methods
        #region Queries
        /// <summary>
        /// Gets the flux diagram.
        /// </summary>
        /// <param name="id">The identifier of the model object</param>
        /// <returns>
        /// FluxDiagram information
        /// </returns>
        [HttpGet("{id:guid}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        public ActionResult<FluxDiagramViewItem> GetFluxDiagram(Guid id)
        {
            // A missing diagram is reported as 204 No Content rather than 404, so callers must
            // treat an empty body as "not found".
            var fluxDiagramViewItem = fluxDiagramManager.GetFluxDiagram(id);
            if (null == fluxDiagramViewItem)
            {
                return NoContent();
            }

            // The manager returns the item together with its permission; conversion keeps the
            // permission flags even when the item itself is absent.
            var serializable = fluxDiagramViewItem.ToViewItem();
            return Ok(serializable);
        }

        /// <summary>
        /// Gets a list of the "fluxDiagram" for administration management.
        /// </summary>
        [HttpGet("by-parent-id/{parentHierarchyId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        public ActionResult<IEnumerable<FluxDiagramAdminViewItem>> GetFluxDiagramsByParentHierarchyId(string parentHierarchyId)
        {
            // An empty or whitespace parent id is not an error: it switches to listing every
            // diagram instead of filtering by parent.
            if (string.IsNullOrWhiteSpace(parentHierarchyId))
            {
                var diagramsList = fluxDiagramManager.GetFluxDiagrams();

                // SelectNonNull drops any entry whose conversion yields null, so the list may be
                // shorter than what the manager returned.
                return Ok(diagramsList.SelectNonNull(item => { return item.ToAdminViewItem(); }));
            }

            // Only a non-blank id reaches parsing, so a malformed value fails here while a blank
            // one never does.
            Guid parentId = WebServiceValidationHelper.ParseGuidId(parentHierarchyId, nameof(parentHierarchyId));
            var diagrams = fluxDiagramManager.GetFluxDiagrams(parentId);

            return Ok(diagrams.SelectNonNull(item => { return item.ToAdminViewItem(); }));
        }

        /// <summary>
        /// Gets the flux diagram definition (diagram only) by parent hierarchy identifier.
        /// </summary>
        /// <param name="parentHierarchyId">The parent hierarchy identifier of the model object</param>
        /// <returns>
        /// FluxDiagram information
        /// </returns>
        [HttpGet("definition/by-parent-id/{parentHierarchyId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        public ActionResult<FluxDiagramViewItem> GetFluxDiagramDefinitionByParentId(string parentHierarchyId)
        {
            // Null is rejected before parsing; blank strings pass this check and are left to the
            // parser.
            ValidationHelper.IsNotNull(parentHierarchyId);

            Guid parentId = WebServiceValidationHelper.ParseGuidId(parentHierarchyId, nameof(parentHierarchyId));
            // Lookup is by parent hierarchy, not by diagram id; a parent without a diagram gives
            // 204 like the id lookup.
            var fluxDiagramViewItem = fluxDiagramManager.GetFluxDiagramByParent(parentId);
            if (null == fluxDiagramViewItem)
            {
                return NoContent();
            }

            var serializable = fluxDiagramViewItem.ToViewItem();
            return Ok(serializable);
        }
        #endregion Queries

        #region Commnads
        /// <summary>
        /// Creates the flux diagram.
        /// </summary>
        /// <param name="fluxDiagramAdminViewItem">FluxDiagram item to create.</param>
        [HttpPost]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public IActionResult CreateFluxDiagram([FromBody] FluxDiagramAdminViewItem fluxDiagramAdminViewItem)
        {
            // IsValid is checked here only; update and copy do not repeat this validation.
            if (fluxDiagramAdminViewItem == null || !fluxDiagramAdminViewItem.IsValid)
            {
                return BadRequest();
            }

            // Only id, name, description and parents are carried over; diagram content is set
            // separately through the content endpoint.
            var fluxDiagramItem = fluxDiagramAdminViewItem.ToItem();
            fluxDiagramManager.CreateFluxDiagram(fluxDiagramItem);

            return NoContent();
        }

        /// <summary>
        /// Copies the flux diagram.
        /// </summary>
        /// <param name="fluxDiagramId">FluxDiagram identifier of the diagram to copy.</param>
        [HttpPost("{fluxDiagramId:guid}/copy")]
        [ProducesResponseType(204)]
        public IActionResult CopyFluxDiagram(Guid fluxDiagramId)
        {
            fluxDiagramManager.CopyFluxDiagram(fluxDiagramId);

            return NoContent();
        }

        /// <summary>
        /// Updates the flux diagram.
        /// </summary>
        /// <param name="request">Request</param>
        [HttpPut]
        [ProducesResponseType(204)]
        public IActionResult UpdateFluxDiagram([FromBody] UpdateFluxDiagramViewAdminRequest request)
        {
            // A null body is rejected, and a request without a FluxDiagram is a bad request.
            request.IsNotNull(nameof(request));
            if (request.FluxDiagram == null)
            {
                return BadRequest();
            }

            var fluxDiagramItem = request.FluxDiagram.ToItem();
            fluxDiagramManager.UpdateFluxDiagram(request.FluxDiagramToUpdateId, fluxDiagramItem);

            return NoContent();
        }

        /// <summary>
        /// Updates the flux diagram content (diagram definition)
        /// </summary>
        /// <param name="request">Request</param>
        [HttpPut("content")]
        [ProducesResponseType(204)]
        public IActionResult UpdateFluxDiagramContent([FromBody] UpdateFluxDiagramContentRequest request)
        {
            request.IsNotNull(nameof(request));

            // A null Diagram converts to a null model, so the content can be cleared through this
            // call.
            fluxDiagramManager.UpdateFluxDiagramContent(request.FluxDiagramToUpdateId, request.Diagram.ToModel());

            return NoContent();
        }

        /// <summary>
        /// Deletes the flux diagram.
        /// </summary>
        /// <param name="fluxDiagramId">FluxDiagram id</param>
        [HttpDelete("{fluxDiagramId:guid}")]
        [ProducesResponseType(204)]
        public IActionResult DeleteFluxDiagram(Guid fluxDiagramId)
        {
            fluxDiagramManager.DeleteFluxDiagram(fluxDiagramId);

            return NoContent();
        }
        #endregion Commnads
        #endregion Controller Methods
    }
}
