// Stand-in for the platform's description of a document attached to an entity (the content is on
// FendaVia.Influx.Document).
namespace FendaVia.Influx.Entities
{
    public class DocumentInfo
    {
        public Guid Id { get; set; }

        public string FileName { get; set; }

        public Guid? ObjectId { get; set; }

        public string MimeType { get; set; }

        public string Description { get; set; }
    }
}
