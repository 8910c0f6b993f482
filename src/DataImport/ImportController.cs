/*
 * HTTP endpoints under api/import, behind the TimeSeriesManualDataEntry grant, for previewing and
 * saving manual data imports. Clients list import entities from the default hierarchy, read a CSV
 * import's column layout, and post file content to be parsed into a grid of rows aligned on time.
 * They then post that grid back to verify and to save it, which delegates to the result's own
 * VerifiyImport and SaveImportResult. PostImport builds the grid by merging the samples of all
 * imported series on their timestamps and then converting row times to UTC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities.Naming;
using FendaVia.Influx.Entities.Quality;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.WorkUnits.Production;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Topology;
using FendaVia.Influx.Web;
using FendaVia.Influx.WebApi;
using FendaVia.Influx.WebApi.Data.Model.LongTermForecast;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Hierarchy;

namespace FendaVia.Influx.WebApi.DataImport
{
    [Route("api/import")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    [Grant("TimeSeriesManualDataEntry")]
    public class ImportController : ControllerBase
    {
        readonly IHierarchyService hierarchyService;
        readonly IEntityStore entityStore;
        readonly IComputeDispatcherFactory dispatcherFactory;


        public ImportController(IHierarchyService hierarchyService, IEntityStore entityStore, IComputeDispatcherFactory dispatcherFactory)
        {
            this.hierarchyService = hierarchyService;
            this.entityStore = entityStore;
            this.dispatcherFactory = dispatcherFactory;
        }

        [HttpGet]
        [Route("getImports")]
        public ClientEntity[] GetImports(string entityId)
        {
            // A blank entityId leaves id null; any other value must parse as a Guid. The returned
            // entities are ordered by name.
            Guid? id = default;
            if (!String.IsNullOrWhiteSpace(entityId))
            {
                id = WebServiceValidationHelper.ParseGuidId(entityId, nameof(entityId));
            }

            return this.hierarchyService.GetDescendantsUsingDefaultHierarchy<DataImportBase>(id)
                .OrderBy(c => c.Name)
                .Select(c => new ClientEntity(c))
                .ToArray();
        }
        
        [HttpGet]
        [Route("getImport")]
        public ImportDataSampleResult GetImport(string entityId)
        {
            var importEntityId = WebServiceValidationHelper.ParseGuidId(entityId, nameof(entityId));

            var node = this.hierarchyService.GetNode(StandardHierarchies.Default, importEntityId);
            var importResult = new ImportDataSampleResult();

            // A missing node, or an entity that is not a CSVDataImport, gives an empty result
            // instead of an error.
            if (node != null)
            {
                if (node.Entity is CSVDataImport e)
                {
                    importResult.Name = node.Name;
                    importResult.Columns = e.Series.Select(series => new ImportDataSampleColumn(series)).ToArray();
                    importResult.ColumnSeparator = e.DataSeparator;
                }
            }

            return importResult;
        }

        [HttpPost]
        [Route("postImport")]
        public ImportDataSampleResult PostImport([FromBody] ImportBase64Query query)
        {
            var actualEntity = this.entityStore.GetEntity<DataImportBase>(query.EntityId);

            var result = new ImportDataSampleResult();

            DataImportedResult importedResult = actualEntity.Parse(query.Content);

            if ((importedResult != null) && (importedResult.ImportedSeries != null))
            {
                // Distinct sample times, sorted, each get an array with one slot per series.
                // Example: series A at 10:00 and 10:05 and series B at 10:05 and 10:10 give three
                // rows of two slots.
                var rows = importedResult.ImportedSeries.SelectMany(e => e.Samples)
                    .GroupBy(d => d.ImportedTime)
                    .Select(g => g.Key)
                    .OrderBy(g => g)
                    .ToList()
                    .Select(t => new { Time = t, Columns = new ImportDataSample[importedResult.ImportedSeries.Length] })
                    .ToDictionary(t => t.Time, t => t.Columns);

                for (int columnIndex = 0; columnIndex < importedResult.ImportedSeries.Length; columnIndex++)
                {
                    // Continuing the example, A fills slot 0 at 10:00 and 10:05 and B fills slot 1
                    // at 10:05 and 10:10. The 10:00 row's slot 1 and the 10:10 row's slot 0 stay
                    // null, and a second sample at the same time in one series overwrites the
                    // first.
                    foreach (DataImportedDataSample sample in importedResult.ImportedSeries[columnIndex].Samples)
                    {
                        rows[sample.ImportedTime][columnIndex] = new ImportDataSample(sample);
                    }
                }

                result.Rows = rows
                    .Select(g => new ImportDataSampleRow(g.Key, g.Value))
                    .ToArray();

                // Conversion runs after the grid is built, so rows are grouped on the parsed
                // times. An import that is not a CSVDataImport passes null here.
                ConvertTimeToUtc(result.Rows, actualEntity as CSVDataImport);

                // ValidationErrors counts the samples of each series whose IsValid is false.
                result.Columns = importedResult.ImportedSeries.Select(e => new ImportDataSampleColumn(e.Series)
                {
                    ValidationErrors = e.Samples.Count(sample => !sample.IsValid),
                }).ToArray();
            }

            // Parse errors are copied even when no series was imported, so a failed parse still
            // reports them.
            if (importedResult != null)
            {
                result.Errors.AddRange(importedResult.Errors);
            }

            return result;
        }

        [HttpPost]
        [Route("save")]
        public void ImportSave([FromBody] ImportDataSampleResult query)
        {
            // Both save and verify check the posted result for null before using it.
            WebServiceValidationHelper.IsNotNull(query, nameof(query));

            query.SaveImportResult(entityStore, this.dispatcherFactory);
        }

        [HttpPost]
        [Route("verify")]
        public ImportDataSampleVerifyWarning[] Verify([FromBody] ImportDataSampleResult query)
        {
            WebServiceValidationHelper.IsNotNull(query, nameof(query));

            var warnings = query.VerifiyImport(this.entityStore);
            return warnings.ToArray();
        }

        void ConvertTimeToUtc(IEnumerable<ImportDataSampleRow> rows, CSVDataImport entity)
        {
            // Imports that are not CSV, or CSV imports without a time zone, fall back to UTC.
            var tz = entity?.TimeZone ?? new SystemTimeZone(TimeZoneInfo.Utc.Id);

            foreach (var row in rows)
            {
                // Local and Utc times go through ToUniversalTime: a Utc time stays the same, and
                // Local 12:00 on a machine at UTC+2 becomes 10:00 UTC. Unspecified times are read
                // in the import's time zone.
                if (row.Time.Kind != DateTimeKind.Unspecified)
                {
                    row.Time = row.Time.ToUniversalTime();
                }
                else
                {
                    // Adapt relative DateTime objects to timezone
                    row.Time = tz.ConvertTimeToUtc(row.Time).Value;
                }
            }
        }
    }
}
