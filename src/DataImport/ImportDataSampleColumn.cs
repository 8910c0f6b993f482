using System;
using FendaVia.Influx.Execution.WorkUnits.Production;

namespace FendaVia.Influx.WebApi.DataImport
{
    /// <summary>
    /// One column of an import: its name, the series its values are saved to and the number of
    /// its cells that are not valid.
    /// </summary>
    public class ImportDataSampleColumn
    {
        public ImportDataSampleColumn()
        {
        }

        public ImportDataSampleColumn(DataImportSeries series)
        {
            Name = series.Name;
            TimeSeriesId = series.TimeSeries?.Id;
            TimeSeriesName = series.TimeSeries?.Name;
        }

        public string? Name { get; set; }

        public Guid? TimeSeriesId { get; set; }

        public string? TimeSeriesName { get; set; }

        public int ValidationErrors { get; set; }
    }
}
