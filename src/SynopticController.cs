/*
 * Exposes HTTP endpoints under api/synoptic that create, update, copy, delete, list and read
 * synoptic definitions and their images. Each endpoint hands its work to the injected synoptic
 * manager, and most calls pass the client synoptic type. Request bodies are checked first, and the
 * manager's results decide between 200, 204, 400, 404 and 409 replies. The parent-id lookup loads
 * every client synoptic's content and scans it for a matching parent id. The image endpoint checks
 * the file name before reading bytes and picks a content type from the extension, and a last
 * endpoint walks the inheritance chain of a type found in the model metadata.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.WebApi.Synoptic;
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FendaVia.Influx.WebApi
{
    [Route("api/synoptic")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class SynopticController : ControllerBase
    {
        /// <summary>
        /// Used only by the entity type endpoint, to find CLR types by full name.
        /// </summary>
        private readonly ModelMetadata modelMetadata;
        private readonly ISynopticManager synopticManager;

        public SynopticController(ModelMetadata modelMetadata, ISynopticManager synopticManager)
        {
            // Both dependencies are checked once at construction, so the actions call them without
            // null tests.
            ValidationHelper.IsNotNull(modelMetadata, nameof(modelMetadata));
            ValidationHelper.IsNotNull(synopticManager, nameof(synopticManager));

            this.modelMetadata = modelMetadata;
            this.synopticManager = synopticManager;
        }

        [HttpPost("definition")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public IActionResult CreateDefinition([FromBody] SynopticContentRequest synopticContentRequest)
        {
            // A missing body or one whose IsValid is false gets 400 before anything is created.
            if (synopticContentRequest == null || !synopticContentRequest.IsValid)
            {
                return BadRequest();
            }

            SynopticModel synopticModel = synopticContentRequest.ToModel();
            // A false result from the manager becomes 409 Conflict; a true result becomes 204 with
            // no body.
            if (!synopticManager.CreateSynoptic(synopticModel, SynopticType.Client))
            {
                return Conflict();
            }

            return NoContent();
        }

        [HttpPut("definition/{name}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public IActionResult UpdateDefinition(string name, [FromBody] SynopticContentRequest synopticContentRequest)
        {
            // The route name is checked before the body, so a blank name fails even when the body
            // is valid.
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

            if (synopticContentRequest == null || !synopticContentRequest.IsValid)
            {
                return BadRequest();
            }

            SynopticModel synopticModel = synopticContentRequest.ToModel();
            // Here a false result from the manager is answered with 404.
            if (!synopticManager.UpdateSynoptic(name, synopticModel, SynopticType.Client))
            {
                return NotFound();
            }


            return NoContent();
        }

        [HttpPost("definition/copy")]
        [ProducesResponseType(204)]
        public IActionResult CopyDefinition(string synoptic)
        {
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(synoptic, nameof(synoptic));
            // The manager's result isn't read, so the reply is 204 whenever the name passes the
            // check and the call returns without throwing.
            synopticManager.CopySynoptic(synoptic, SynopticType.Client);
            return NoContent();
        }

        [HttpDelete("definition")]
        [ProducesResponseType(204)]
        public IActionResult DeleteDefinition(string synoptic)
        {
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(synoptic, nameof(synoptic));
            synopticManager.DeleteSynoptic(synoptic, SynopticType.Client);
            return NoContent();
        }

        [HttpPost("definitions")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public ActionResult<IEnumerable<string>> GetDefinitions([FromBody] SynopticRequest request)
        {
            // ModelState holds binding and validation errors for the body, and any error gives 400
            // before the manager is called.
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            return Ok(synopticManager.GetSynopticsContents(request.Synoptics, SynopticType.Client));
        }

        [HttpPost("saveDefinition")]
        [ProducesResponseType(204)]
        public IActionResult SaveDefinition([FromBody] SynopticDefinition synoptic)
        {
            if (synoptic == null)
            {
                return BadRequest();
            }

            // Both names and the content go to the manager as sent; this action rejects only a
            // null body.
            synopticManager.SaveSynoptic(synoptic.CurrentName, synoptic.NewName, SynopticType.Client, synoptic.Content);
            return NoContent();
        }

        [HttpGet("images")]
        [ProducesResponseType(200)]
        public ActionResult<IEnumerable<string>> GetImages()
        {
            return Ok(this.synopticManager.GetImagesFromAllSynoptics());
        }

        [HttpGet("all")]
        [ProducesResponseType(200)]
        public ActionResult<IEnumerable<string>> GetSynopticsNames(SynopticType synopticType)
        {
            return Ok(this.synopticManager.GetSynopticNames(synopticType));
        }

        [HttpGet("allByParentId")]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        public ActionResult<IEnumerable<string>> GetAllSynopticNamesByParentId(string parentId)
        {
            if (parentId == null)
            {
                // Without a parentId the action falls back to all client synoptic names and
                // answers 200, even for an empty list.
                return Ok(this.synopticManager.GetSynopticNames(SynopticType.Client));
            }

            Guid parentGuid = WebServiceValidationHelper.ParseGuidId(parentId, nameof(parentId));

            IReadOnlyList<string> synopticNames = this.synopticManager.GetSynopticNames(SynopticType.Client, parentGuid);
            // With a parentId, a null or empty result answers 204 instead of an empty 200 list.
            if (synopticNames == null || !synopticNames.Any())
            {
                return NoContent();
            }

            return Ok(synopticNames);
        }

        [HttpGet("definition/{parentId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<string> GetSynopticDefinitionByParentId(string parentId)
        {
            if (parentId == null)
            {
                return NotFound();
            }

            Guid entityId = WebServiceValidationHelper.ParseGuidId(parentId, nameof(parentId));

            // Every client synoptic is loaded and its content read, so this lookup costs more as
            // synoptics are added.
            IReadOnlyList<string> synopticNames = this.synopticManager.GetSynopticNames(SynopticType.Client);
            IReadOnlyList<string> synopticsContents = this.synopticManager.GetSynopticsContents(synopticNames, SynopticType.Client);

            // Contents are scanned in order and the first whose parent ids include the entity
            // wins; if synoptics A and B both list the id and A comes first, A's content is
            // returned. A null content list or content with no parent ids gives no match and so
            // 404.
            string synopticContent = synopticsContents?.FirstOrDefault(s =>
            {
                IEnumerable<Guid> synopticParentIds = JsonSynopticHelper.GetParentsIdsFromContent(s);
                return synopticParentIds?.Any(p => p == entityId) == true;
            });

            if (synopticContent == null)
            {
                return NotFound();
            }

            return Ok(synopticContent);
        }

        [AllowAnonymous]
        [HttpGet("image/{fileName}")]
        [Produces(typeof(byte[]))]
        [ProducesResponseType(200)]
        [ProducesResponseType(206)]
        [ProducesResponseType(416)]
        public FileResult GetSynopticImage(string fileName)
        {
            // The name must be a single plain file name: blank names, "." and "..", names with
            // invalid file name characters, and any name with a directory part (where
            // Path.GetFileName differs from it) throw before the manager reads anything.
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName == "."
                || fileName == ".."
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Path.GetFileName(fileName) != fileName)
            {
                throw new ArgumentException("Invalid image file name.", nameof(fileName));
            }

            byte[] imageContent = this.synopticManager.GetImage(fileName);

            // A name with no extension, such as "pump", is served as PNG, as is ".png" in any
            // letter case, such as "valve.PNG".
            if (Path.GetExtension(fileName).Equals(".png", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
            {
                return File(imageContent, "image/png", fileName);
            }

            if (Path.GetExtension(fileName).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                return File(imageContent, "image/svg+xml", fileName);
            }

            // Any extension other than .png or .svg, in any letter case, ends in an exception after
            // the image bytes were already read.
            throw new NotSupportedException();
        }

        [HttpGet("entityTypeDefinition")]
        [ProducesResponseType(200)]
        public ActionResult<IEnumerable<string>> GetEntityTypeDefinition(string typeName)
        {
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(typeName, nameof(typeName));

            // Single throws InvalidOperationException when no metadata type, or more than one, has
            // exactly this full name; the comparison is case-sensitive.
            Type currentType = modelMetadata.Types.Single(t => t.ClrType.FullName == typeName).ClrType;

            List<string> typeList = new List<string>();
            // For a class C deriving from B, the list is C, B, System.Object as full names; for an
            // interface BaseType is null, so only the interface itself is listed.
            while (currentType != null)
            {
                typeList.Add(currentType.FullName);
                currentType = currentType.BaseType;
            }

            return Ok(typeList);
        }
    }
}
