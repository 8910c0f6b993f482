// Stand-in for the platform's client data-table description: the column layout of a grid sent to
// the browser (the rows are fetched separately).
namespace Lordetro.Em2s.Application.Web.API.Settings
{
    public class DataTable
    {
        public List<DatatableColumn> Columns { get; } = new List<DatatableColumn>();
    }

    public enum DatatableColumnType
    {
        Text,
        Date,
        Icon
    }

    public enum DatatableDateFormat
    {
        Long
    }

    public class DatatableColumn
    {
        public DatatableColumnType Type { get; private set; }

        public string Field { get; private set; }

        public string HeaderName { get; private set; }

        public DatatableColumn WithType(DatatableColumnType type)
        {
            Type = type;
            return this;
        }

        public DatatableColumn WithField(string field)
        {
            Field = field;
            return this;
        }

        public DatatableColumn WithHeaderName(string headerName)
        {
            HeaderName = headerName;
            return this;
        }
    }

    public class DatatableDateColumn : DatatableColumn
    {
        public DatatableDateFormat DateFormat { get; private set; }

        public DatatableDateColumn WithDateFormat(DatatableDateFormat format)
        {
            DateFormat = format;
            return this;
        }
    }

    public class DatatableIconColumn : DatatableColumn
    {
        public string IconClassField { get; private set; }

        public string IconColorField { get; private set; }

        public DatatableIconColumn WithIconFields(string iconClassField, string iconColorField)
        {
            IconClassField = iconClassField;
            IconColorField = iconColorField;
            return this;
        }
    }
}
