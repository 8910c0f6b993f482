/*
 * Reads an uploaded mass import file into column descriptions and raw string rows.
 */
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.Configuration
{
	public interface IMassImportFileReader
	{
		MassImportColumn[] GetColumns(MassImportFileContent file);

		IReadOnlyList<string[]> GetRows(MassImportFileContent file);
	}
}
