using System;

namespace FendaVia.Influx.WebApi.DataImport
{
    /// <summary>
    /// The cells imported at one time, one per column (null where the column has no value then).
    /// </summary>
    public class ImportDataSampleRow
    {
        public ImportDataSampleRow()
        {
        }

        public ImportDataSampleRow(DateTime time, ImportDataSample[] columns)
        {
            Time = time;
            Columns = columns;
        }

        public DateTime Time { get; set; }

        public ImportDataSample?[]? Columns { get; set; }
    }
}
