/*
 * Turns a document entity into a serializable data contract that carries only its id, file name,
 * owning object id, MIME type and description, so documents can be listed without their content.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Name = "ClientDocumentInfo", Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class ClientDocumentInfo
		{
				/// <summary>
				/// The five values are copied once when the object is built.
				/// </summary>
				public ClientDocumentInfo(DocumentInfo documentInfo)
				{
						Id = documentInfo.Id;
						FileName = documentInfo.FileName;
						ObjectId = documentInfo.ObjectId;
						MimeType = documentInfo.MimeType;
						Description = documentInfo.Description;
				}

				[DataMember]
				public Guid Id { get; set; }
				[DataMember]
				public string FileName { get; set; }
				[DataMember]
				public Guid? ObjectId { get; set; }
				[DataMember]
				public string MimeType { get; set; }
				[DataMember]
				public string Description { get; set; }
		}
}
