// Stand-in for the platform's CSV writing helpers: an object-to-cells mapper (headers and one formatted cell
// per property) and a writer that joins cells with ';', quotes where needed and ends lines with CRLF.
using System.Globalization;
using System.Text;

namespace FendaVia.Influx.Utils.Csv
{
    public class CsvWriter
    {
        private const string Separator = ";";

        private readonly StringBuilder text = new StringBuilder();

        public void AppendLine(IEnumerable<string> cells)
        {
            text.Append(string.Join(Separator, (cells ?? Enumerable.Empty<string>()).Select(Escape)));
            text.Append("\r\n");
        }

        public string Write()
        {
            return text.ToString();
        }

        private static string Escape(string cell)
        {
            if (string.IsNullOrEmpty(cell))
            {
                return string.Empty;
            }

            if (cell.Contains(Separator) || cell.Contains('"') || cell.Contains('\r') || cell.Contains('\n'))
            {
                return "\"" + cell.Replace("\"", "\"\"") + "\"";
            }

            return cell;
        }
    }

    public class ObjectMapper<T>
    {
        private readonly List<(string Header, Func<T, object> Getter, Func<object, string> Formatter)> properties =
            new List<(string, Func<T, object>, Func<object, string>)>();

        public ObjectMapper<T> AddProperty(string header, Func<T, object> getter, Func<object, string> formatter = null)
        {
            properties.Add((header, getter ?? throw new ArgumentNullException(nameof(getter)), formatter));
            return this;
        }

        public IEnumerable<string> GetHeaders()
        {
            return properties.Select(p => p.Header ?? string.Empty).ToList();
        }

        // One cell per property, in the order added: the formatter's text, or the value in the current culture ("" for null).
        public IEnumerable<string> Process(T item)
        {
            return properties.Select(p =>
            {
                var value = p.Getter(item);
                if (p.Formatter != null)
                {
                    return p.Formatter(value) ?? string.Empty;
                }

                return value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            }).ToList();
        }
    }
}
