/*
 * Holds an import as columns, rows of cells by time and errors, and either checks it or saves it.
 * Both operations walk the non-null columns with their position, find the scalar series by the
 * column's id, and take from each row the cell at that position; only cells marked valid that
 * carry a value become samples. Saving writes each column's samples and then queues observed
 * computes for them through one dispatcher, while verifying only reads stored samples to count
 * what would be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.WebApi.DataImport
{
    /// <summary>
    /// An import definition or a parsed file: the columns, the rows of cells by time (UTC) and
    /// the parse errors. The client posts it back to verify and save it.
    /// </summary>
    public class ImportDataSampleResult
    {
        public string? Name { get; set; }

        public ImportDataSampleColumn[]? Columns { get; set; }

        public string? ColumnSeparator { get; set; }

        public ImportDataSampleRow[]? Rows { get; set; }

        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Saves the valid cells of each column to its series and queues the computes that
        /// depend on them. Columns without a known series are skipped.
        /// </summary>
        public void SaveImportResult(IEntityStore entityStore, IComputeDispatcherFactory dispatcherFactory)
        {
            // One dispatcher serves all columns and is disposed when the method ends, after every
            // column has been handled.
            using var dispatcher = dispatcherFactory.Create(nameof(ImportDataSampleResult), true);

            foreach (var (column, index) in GetColumns())
            {
                var timeSeries = FindTimeSeries(entityStore, column);
                var samples = GetValidSamples(index);
                // A column with no series or no valid cell writes nothing and queues no compute.
                if (timeSeries == null || samples.Length == 0)
                {
                    continue;
                }

                // Each column is saved and its compute appended before the next column is read.
                timeSeries.SaveDataSamples(samples);
                dispatcher.AppendObservedCompute(samples, timeSeries);
            }
        }

        /// <summary>
        /// Warns, per column, of a missing series, of cells that will not be saved and of stored
        /// values that the import will replace.
        /// </summary>
        public IEnumerable<ImportDataSampleVerifyWarning> VerifiyImport(IEntityStore entityStore)
        {
            var warnings = new List<ImportDataSampleVerifyWarning>();

            foreach (var (column, index) in GetColumns())
            {
                var timeSeries = FindTimeSeries(entityStore, column);
                if (timeSeries == null)
                {
                    warnings.Add(CreateWarning(column, "No time series to save the values to."));
                    continue;
                }

                // Counts cells that are present but invalid or without a value; a missing cell
                // (null or beyond the row) is not counted. Example: cells (valid, 5), (invalid,
                // 3), (valid, no value) and null give 2.
                var invalidCount = (Rows ?? Array.Empty<ImportDataSampleRow>())
                    .Count(row => GetCell(row, index) is { } cell && (!cell.IsValid || !cell.Value.HasValue));
                if (invalidCount > 0)
                {
                    warnings.Add(CreateWarning(column, $"{invalidCount} value(s) are not valid and will not be saved."));
                }

                var samples = GetValidSamples(index);
                if (samples.Length > 0)
                {
                    var times = samples.Select(sample => sample.Time).ToHashSet();
                    // The samples are sorted, so the first and last times bound the stored range
                    // read; only stored samples at exactly an imported time are counted.
                    var replacedCount = timeSeries.GetDataSamples(samples[0].Time, samples[samples.Length - 1].Time)
                        .Count(stored => times.Contains(stored.Time));
                    if (replacedCount > 0)
                    {
                        warnings.Add(CreateWarning(column, $"{replacedCount} stored value(s) will be replaced."));
                    }
                }
            }

            return warnings;
        }

        private IEnumerable<(ImportDataSampleColumn Column, int Index)> GetColumns()
        {
            // The index is taken before null columns are dropped, so it stays the position of the
            // column's cell in each row.
            return (Columns ?? Array.Empty<ImportDataSampleColumn>())
                .Select((column, index) => (column, index))
                .Where(item => item.column != null);
        }

        private static ScalarTimeSeries? FindTimeSeries(IEntityStore entityStore, ImportDataSampleColumn column)
        {
            return column.TimeSeriesId is Guid id
                ? entityStore.Entities.OfType<ScalarTimeSeries>().FirstOrDefault(timeSeries => timeSeries.Id == id)
                : null;
        }

        private static ImportDataSample? GetCell(ImportDataSampleRow row, int index)
        {
            // A row shorter than the columns, or one without cells, yields no cell rather than an
            // index error.
            return row?.Columns != null && index < row.Columns.Length ? row.Columns[index] : null;
        }

        private DataSample<double>[] GetValidSamples(int index)
        {
            var samples = new List<DataSample<double>>();
            foreach (var row in Rows ?? Array.Empty<ImportDataSampleRow>())
            {
                if (GetCell(row, index) is { IsValid: true, Value: double value })
                {
                    samples.Add(new DataSampleBuilder<double>(row.Time, value).Build());
                }
            }

            // Sorted by time; two rows at the same time both stay.
            return samples.OrderBy(sample => sample.Time).ToArray();
        }

        private static ImportDataSampleVerifyWarning CreateWarning(ImportDataSampleColumn column, string message)
        {
            return new ImportDataSampleVerifyWarning
            {
                ColumnName = column.Name,
                TimeSeriesId = column.TimeSeriesId,
                Message = message
            };
        }
    }
}
