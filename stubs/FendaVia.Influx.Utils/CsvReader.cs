// Stand-in for the platform's CSV reader: splits a text into records and cells by a delimiter, honouring
// double-quoted cells (with "" for a quote, and delimiters or line breaks inside quotes).
using System.Text;

namespace FendaVia.Influx.Utils
{
    public class CsvReader
    {
        private readonly TextReader reader;
        private readonly string delimiter;

        public CsvReader(TextReader reader, string delimiter)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.delimiter = string.IsNullOrEmpty(delimiter) ? "," : delimiter;
        }

        // Every record to the end of the text; blank lines are skipped.
        public IEnumerable<string[]> ReadToEnd()
        {
            var text = reader.ReadToEnd();
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            var records = new List<string[]>();
            var cells = new List<string>();
            var cell = new StringBuilder();
            var inQuotes = false;
            var cellWasQuoted = false;
            var i = 0;

            void EndCell()
            {
                cells.Add(cellWasQuoted ? cell.ToString() : cell.ToString().Trim());
                cell.Clear();
                cellWasQuoted = false;
            }

            void EndRecord()
            {
                EndCell();
                if (!(cells.Count == 1 && cells[0].Length == 0))
                {
                    records.Add(cells.ToArray());
                }

                cells.Clear();
            }

            while (i < text.Length)
            {
                var c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            cell.Append('"');
                            i += 2;
                            continue;
                        }

                        inQuotes = false;
                        i++;
                        continue;
                    }

                    cell.Append(c);
                    i++;
                    continue;
                }

                if (c == '"' && cell.ToString().Trim().Length == 0)
                {
                    cell.Clear();
                    inQuotes = true;
                    cellWasQuoted = true;
                    i++;
                    continue;
                }

                if (string.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) == 0)
                {
                    EndCell();
                    i += delimiter.Length;
                    continue;
                }

                if (c == '\r' || c == '\n')
                {
                    EndRecord();
                    i += c == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                    continue;
                }

                cell.Append(c);
                i++;
            }

            if (cell.Length > 0 || cells.Count > 0 || cellWasQuoted)
            {
                EndRecord();
            }

            return records;
        }
    }
}
