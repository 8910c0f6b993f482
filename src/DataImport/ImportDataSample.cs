using FendaVia.Influx.Execution.WorkUnits.Production;

namespace FendaVia.Influx.WebApi.DataImport
{
    /// <summary>
    /// One imported cell: its value, null when the cell is not a number, and whether it is valid.
    /// </summary>
    public class ImportDataSample
    {
        public ImportDataSample()
        {
        }

        public ImportDataSample(DataImportedDataSample sample)
        {
            Value = sample.Value;
            IsValid = sample.IsValid;
        }

        public double? Value { get; set; }

        public bool IsValid { get; set; }
    }
}
