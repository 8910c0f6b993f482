/*
 * Web API for documents attached to objects: create one from a posted document, delete one, fetch
 * one, or list summaries for an object. Each call checks its input, parses string ids into GUIDs
 * and passes the storage work to the injected document manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi
{
    [Route("api/document")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class DocumentController : ControllerBase
    {
        private readonly IDocumentManager documentManager;

        public DocumentController(IDocumentManager documentManager)
        {
            this.documentManager = documentManager;
        }

        [HttpPost]
        [Route("")]
        public Guid CreateDocument([FromBody] ClientDocument document)
        {
            WebServiceValidationHelper.IsNotNull(document, nameof(document));
            // A document must name its owning object. Without an ObjectId the request fails with
            // NotSupportedException before anything is stored.
            if (!document.ObjectId.HasValue)
            {
                throw new NotSupportedException("Document entity id is mandatory");
            }
            return documentManager.Create(document.ObjectId.Value, document.FileName, document.MimeType, document.Content);
        }

        [HttpDelete]
        [Route("")]
        public void DeleteDocument(string documentId, string objectId)
        {
	        documentId.IsNotNullOrWhiteSpace();
	        objectId.IsNotNullOrWhiteSpace();
           var documentUId = WebServiceValidationHelper.ParseGuidId(documentId, nameof(documentId));
			var objectUId = WebServiceValidationHelper.ParseGuidId(objectId, nameof(objectId));
            // Looking up by both ids confirms the document belongs to that object before deletion,
            // and the delete itself uses only the document id. A miss throws
            // InvalidOperationException.
            var document = documentManager.Get(documentUId, objectUId);
            if (document == null)
            {
                throw new InvalidOperationException($"Invalid document unique identifier {documentUId}.");
            }
            documentManager.Delete(documentUId);
        }

        [HttpGet, Route("")]
        public ClientDocument GetDocument(string documentId, string objectId)
        {
	        documentId.IsNotNullOrWhiteSpace();
	        objectId.IsNotNullOrWhiteSpace();
			var documentUId = WebServiceValidationHelper.ParseGuidId(documentId, nameof(documentId));
			var objectUId = WebServiceValidationHelper.ParseGuidId(objectId, nameof(objectId));

			// A miss throws InvalidOperationException. A hit is wrapped in ClientDocument, the
			// same type CreateDocument accepts with its content.
			var document = documentManager.Get(documentUId, objectUId);
            if (document == null)
            {
                throw new InvalidOperationException($"Invalid document id {documentId}.");
            }
            return new ClientDocument(document);
        }

		[HttpGet, Route("all")]
		public IEnumerable<ClientDocumentInfo> GetDocuments(string objectId)
		{
				objectId.IsNotNullOrWhiteSpace();
				var objectUId = WebServiceValidationHelper.ParseGuidId(objectId, nameof(objectId));

				// Results are sorted by file name. OrderBy is deferred, so the sort runs when the
				// response is enumerated.
				return documentManager.GetAll(objectUId).SelectNonNull(d => new ClientDocumentInfo(d)).OrderBy(d => d.FileName);
		}
	}
}
