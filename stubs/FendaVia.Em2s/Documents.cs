// Stand-in for the platform's document manager: documents attached to entities, kept in memory.
using FendaVia.Influx;
using FendaVia.Influx.Entities;

namespace FendaVia.Em2s
{
    public interface IDocumentManager
    {
        Guid Create(Guid objectId, string fileName, string mimeType, byte[] content);

        Document Get(Guid documentId, Guid objectId);

        void Delete(Guid documentId);

        IEnumerable<DocumentInfo> GetAll(Guid objectId);
    }

    // Keeps documents for the life of the process (register as a singleton).
    public class InMemoryDocumentManager : IDocumentManager
    {
        private readonly Dictionary<Guid, Document> documents = new Dictionary<Guid, Document>();
        private readonly object sync = new object();

        public Guid Create(Guid objectId, string fileName, string mimeType, byte[] content)
        {
            var document = new Document
            {
                Id = Guid.NewGuid(),
                ObjectId = objectId,
                FileName = fileName,
                MimeType = mimeType,
                DocumentContent = content ?? Array.Empty<byte>(),
            };

            lock (sync)
            {
                documents.Add(document.Id, document);
            }

            return document.Id;
        }

        // Null when the document does not exist or is attached to another object.
        public Document Get(Guid documentId, Guid objectId)
        {
            lock (sync)
            {
                return documents.TryGetValue(documentId, out var document) && document.ObjectId == objectId ? document : null;
            }
        }

        public void Delete(Guid documentId)
        {
            lock (sync)
            {
                documents.Remove(documentId);
            }
        }

        // Metadata only (no content).
        public IEnumerable<DocumentInfo> GetAll(Guid objectId)
        {
            lock (sync)
            {
                return documents.Values
                    .Where(d => d.ObjectId == objectId)
                    .Select(d => new DocumentInfo
                    {
                        Id = d.Id,
                        ObjectId = d.ObjectId,
                        FileName = d.FileName,
                        MimeType = d.MimeType,
                        Description = d.Description,
                    })
                    .ToList();
            }
        }
    }
}
