// Stand-in for the platform's data import definitions: an import entity parses a file into imported series (one
// per configured column) of time-stamped values; the module then saves them to the target series.
using System.Globalization;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Execution.WorkUnits.Production
{
    public abstract class DataImportBase : Entity
    {
        public abstract DataImportedResult Parse(byte[] content);
    }

    // One imported column: its name and the series (entity id in the entities file) its values go to.
    public class DataImportSeries
    {
        public string Name { get; set; }

        public ScalarTimeSeries TimeSeries { get; set; }
    }

    public class DataImportedDataSample
    {
        public DateTime ImportedTime { get; set; }

        // The value read; null when the cell is not a number.
        public double? Value { get; set; }

        public bool IsValid { get; set; }
    }

    public class DataImportedSeries
    {
        public DataImportSeries Series { get; set; }

        public IEnumerable<DataImportedDataSample> Samples { get; set; } = new List<DataImportedDataSample>();
    }

    public class DataImportedResult
    {
        public DataImportedSeries[] ImportedSeries { get; set; } = Array.Empty<DataImportedSeries>();

        public List<string> Errors { get; } = new List<string>();
    }

    // A delimited text file: HeaderLineCount lines are skipped, then each line holds a time (first cell) and one
    // value per configured series, in order. Times without a zone are local times of TimeZone (converted by the
    // caller); numbers use the invariant culture (a decimal comma is accepted when the separator is not a comma).
    public class CSVDataImport : DataImportBase
    {
        public IEnumerable<DataImportSeries> Series { get; set; } = new List<DataImportSeries>();

        public string DataSeparator { get; set; } = ";";

        public ITimeZone TimeZone { get; set; }

        public int HeaderLineCount { get; set; } = 1;

        public override DataImportedResult Parse(byte[] content)
        {
            var result = new DataImportedResult();
            var series = (Series ?? Enumerable.Empty<DataImportSeries>()).ToList();
            var samples = series.Select(_ => new List<DataImportedDataSample>()).ToList();
            var separator = string.IsNullOrEmpty(DataSeparator) ? ";" : DataSeparator;
            var lines = Encoding.UTF8.GetString(content ?? Array.Empty<byte>()).Split('\n');

            for (var index = Math.Max(HeaderLineCount, 0); index < lines.Length; index++)
            {
                var line = lines[index].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var cells = line.Split(separator);
                if (!DateTime.TryParse(cells[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
                {
                    result.Errors.Add($"Line {index + 1}: '{cells[0].Trim()}' is not a date and time.");
                    continue;
                }

                for (var column = 0; column < series.Count && column + 1 < cells.Length; column++)
                {
                    var text = cells[column + 1].Trim();
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    var value = ParseNumber(text, separator);
                    samples[column].Add(new DataImportedDataSample { ImportedTime = time, Value = value, IsValid = value.HasValue });
                }
            }

            result.ImportedSeries = series
                .Select((s, column) => new DataImportedSeries { Series = s, Samples = samples[column] })
                .ToArray();
            return result;
        }

        private static double? ParseNumber(string text, string separator)
        {
            const NumberStyles Styles = NumberStyles.Float;
            if (double.TryParse(text, Styles, CultureInfo.InvariantCulture, out var value)
                || (separator != "," && double.TryParse(text.Replace(',', '.'), Styles, CultureInfo.InvariantCulture, out value)))
            {
                return double.IsFinite(value) ? value : null;
            }

            return null;
        }
    }
}
