using System;

namespace FendaVia.Influx.WebApi.DataImport
{
    /// <summary>
    /// Something to know about one column before an import is saved.
    /// </summary>
    public class ImportDataSampleVerifyWarning
    {
        public string? ColumnName { get; set; }

        public Guid? TimeSeriesId { get; set; }

        public string Message { get; set; }
    }
}
