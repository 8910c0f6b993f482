// Stand-in for the platform's file result: the file that a background task or an export produces (name, content
// type, bytes). The platform's export manager returns it, so it lives with the platform types.
namespace FendaVia.Influx
{
    /// <summary>
    /// File produced by a background task, returned as is by getFile.
    /// </summary>
    public class AsyncFileProcessorResult
    {
        public AsyncFileProcessorResult(string fileName, string mimeType, byte[] content)
        {
            FileName = fileName;
            MimeType = mimeType;
            Content = content;
        }

        public string FileName { get; }

        public string MimeType { get; }

        public byte[] Content { get; }
    }
}
