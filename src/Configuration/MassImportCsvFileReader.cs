/*
 * Reads delimiter-separated file content for mass import and treats the first row as the header.
 * GetColumns turns the header cells into columns numbered from zero. GetRows returns every later
 * row, so each row's cells line up with the column indexes.
 */
using FendaVia.Influx.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FendaVia.Influx.WebApi.Configuration
{
    public sealed class MassImportCsvFileReader : IMassImportFileReader
    {
        public String Delimiter { get; set; }

        public MassImportColumn[] GetColumns(MassImportFileContent file)
        {
            var columns = new List<MassImportColumn>();
            using (var memoryStream = new MemoryStream(file.Content))
            using (var reader = new StreamReader(memoryStream, Encoding.UTF8))
            {
                var csvReader = new CsvReader(reader, this.Delimiter);
                // If the reader yields no rows, First throws InvalidOperationException.
                var row = csvReader.ReadToEnd().First();
                for (var i = 0; i < row.Length; i++)
                {
                    columns.Add(new MassImportColumn(i, row[i]));
                }
            }

            return columns.ToArray();
        }

        public IReadOnlyList<String[]> GetRows(MassImportFileContent file)
        {
            using (var memoryStream = new MemoryStream(file.Content))
            using (var streamReader = new StreamReader(memoryStream))
            {
                var csvReader = new CsvReader(streamReader, this.Delimiter);
                var rows = csvReader.ReadToEnd();
                var data = rows.ToList();
                // Skip(1) drops the header, so a file with only a header returns an empty list.
                return data.Skip(1).ToArray();
            }
        }
    }
}
