// Stand-in for the platform's CSV reader: splits a text into records and cells by a delimiter, honouring
// double-quoted cells (with "" for a quote, and delimiters or line breaks inside quotes). The parsing is CsvHelper's.
using CsvHelper;

namespace FendaVia.Influx.Utils
{
    public class CsvReader
    {
        private readonly TextReader reader;
        private readonly char delimiter;

        public CsvReader(TextReader reader, string delimiter)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.delimiter = string.IsNullOrEmpty(delimiter) ? ',' : delimiter[0];
        }

        // Every record to the end of the text; blank lines are skipped, unquoted cells trimmed.
        public IEnumerable<string[]> ReadToEnd()
        {
            var options = new CsvReaderOptions { Separator = delimiter, HasHeader = false, TrimWhitespace = true };
            using var csv = CsvHelper.CsvReader.Create(reader, options, true);
            var records = new List<string[]>();
            while (csv.Read())
            {
                records.Add(Enumerable.Range(0, csv.FieldCount).Select(csv.GetString).ToArray());
            }

            return records;
        }
    }
}
