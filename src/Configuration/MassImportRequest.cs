/*
 * Mass import request carrying the template entity, the column mapping and the file content. The
 * content arrives as a string and is turned into UTF-8 bytes once deserialization ends.
 */
using System.Runtime.Serialization;
using System.Text;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public sealed class MassImportRequest
	{
		[DataMember(Name = "entity")]
		public EntityBase Entity { get; set; }

		public byte[] Content { get; private set; }

		[DataMember(Name = "stringContent")]
		private string serializedContent;

		[DataMember(Name = "mapping")]
		public MassImportMappingConfiguration Mapping { get; set; }

		[OnDeserialized]
		// ReSharper disable once UnusedMember.Local
		private void OnDeserialized(StreamingContext context)
		{
			// Blank or whitespace-only content leaves Content null.
			if (!string.IsNullOrWhiteSpace(serializedContent))
			{
				Content = Encoding.UTF8.GetBytes(serializedContent);
			}
		}
	}
}
