/*
 * Holds the raw bytes of an uploaded mass import file.
 */
namespace FendaVia.Influx.WebApi.Configuration
{
	public sealed class MassImportFileContent
	{
		public MassImportFileContent(byte[] content)
		{
			Content = content;
		}

		public byte[] Content { get; }
	}
}
