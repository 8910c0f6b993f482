/*
 * Import request whose file arrives as Base64 text in the "content" member and is decoded into
 * Content once deserialization finishes.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace FendaVia.Influx.WebApi.DataImport
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class ImportBase64Query
    {
        [DataMember]
        public Guid EntityId { get; set; }

        /// <summary>
        /// Content is not a data member itself, so it stays null when "content" is absent, empty or
        /// whitespace.
        /// </summary>
        public byte[] Content { get; set; }

        [DataMember(Name=("content"))]
        private string serializedContent;

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Invalid Base64 makes FromBase64String throw FormatException, which fails the
            // deserialization.
            if (!String.IsNullOrWhiteSpace(this.serializedContent))
            {
                this.Content = Convert.FromBase64String(this.serializedContent);
            }
        }
    }
}
