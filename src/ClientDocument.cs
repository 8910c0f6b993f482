/*
 * Carries a document's binary content, taken from the Document at construction, over the wire as a
 * base64 string named Content, while the raw bytes are kept out of JSON.
 */
using FendaVia.Em2s;
using System;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace FendaVia.Influx.WebApi
{
	[DataContract(Name = "ClientDocument", Namespace = Consts.DataContractNamespace)]
	public class ClientDocument : ClientDocumentInfo
	{
		private readonly byte[] defaultContent = new byte[0];

		public ClientDocument(Document document):
			base(document)
		{
			Content = document.DocumentContent;
		}

		[DataMember(Name = nameof(Content))]
		[JsonPropertyName(nameof(Content))]
		public string SerializedContent { get; set; }

		[JsonIgnore]
		public byte[] Content { get; set; }

		[OnSerializing]
		private void OnSerializing(StreamingContext context)
		{
			// A null Content is written as the base64 of an empty array, which is an empty string.
			var valueToSerialize = Content ?? defaultContent;
			SerializedContent = Convert.ToBase64String(valueToSerialize);
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// An empty or whitespace value reads back as an empty array rather than null.
			if (!string.IsNullOrWhiteSpace(SerializedContent))
			{
				Content = Convert.FromBase64String(SerializedContent);
			}
			else
			{
				Content = defaultContent;
			}
		}
	}
}
