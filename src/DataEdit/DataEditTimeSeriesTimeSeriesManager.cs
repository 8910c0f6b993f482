/*
 * Builds the read model for data-edit forms. For each requested form it walks the groups and
 * items, reads observed and forecast samples for each unclaimed time series per requested column,
 * converts them to display units and checks manual-entry permission; saving is handed to the form
 * time series manager. The field processedTimeSeriesGuids is shared state:
 * GetTimeSeriesFromFormsAsync recreates it, and CreateParameterResponseAsync claims ids in it. So
 * a time series that appears in several items or forms is returned only under the first one to
 * claim it, and the field must be set before any parameter response is built.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Users;
using Lordetro.Em2s.Application.Authorization;
using System.Collections.Concurrent;
using System.Linq;

namespace FendaVia.Influx.WebApi.DataEdit
{
    internal class DataEditTimeSeriesTimeSeriesManager : IDataEditTimeSeriesManager
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly IUserPreferencesManager userPreferencesManager;
        private readonly ITimeSeriesManager timeSeriesManager;
        private readonly IFormTimeSeriesManager formTimeSeriesManager;
        private readonly IAuthorizationChecker authorizationChecker;
        /// <summary>
        /// Holds the ids of time series already emitted during the current
        /// GetTimeSeriesFromFormsAsync call; only the keys matter, the bool value is never read. It
        /// is null until that method first runs.
        /// </summary>
        private ConcurrentDictionary<Guid, bool> processedTimeSeriesGuids;

        public DataEditTimeSeriesTimeSeriesManager(IExecutionEntityStore entityStore, IUserPreferencesManager userPreferencesManager, ITimeSeriesManager timeSeriesManager, IFormTimeSeriesManager formTimeSeriesManager, IAuthorizationChecker authorizationChecker)
        {
            this.entityStore = entityStore;
            this.userPreferencesManager = userPreferencesManager;
            this.timeSeriesManager = timeSeriesManager;
            this.formTimeSeriesManager = formTimeSeriesManager;
            this.authorizationChecker = authorizationChecker;
        }

        public async Task<IReadOnlyList<FormDetailsResponse>> GetTimeSeriesFromFormsAsync(IEnumerable<Guid> formIds, IEnumerable<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            // With most-recent mode the caller's start time is ignored, and the queried range
            // begins at the context's query time instead.
            if (timeContext.UseMostRecentValues)
            {
                startTime = timeContext.QueryTime;
            }

            // Materialized once so every concurrent form task shares the same column list instead
            // of re-enumerating the caller's sequence.
            var formColumnsList = formColumns.ToList();
            var formDetailsResponses = new List<FormDetailsResponse>();
            // Replaced before any form task starts, so duplicate suppression applies within this
            // request only and CreateParameterResponseAsync finds a live dictionary.
            processedTimeSeriesGuids = new();

            // WhenAll is awaited inside the using block, so the scope from EnableCache is disposed
            // only after every form's reads have finished.
            using (InfluxAsyncCacheOptions.EnableCache())
            {
                // Forms are processed concurrently, so the returned list follows the order in
                // which tasks reach the lock, not the order of formIds. Which form claims a shared
                // time series first also depends on timing.
                await Task.WhenAll(formIds.Select(async formId =>
                {
                    var dataEditForm = entityStore.GetEntity<DataEditForm>(formId);
                    var formItemDetailsResponse = new FormDetailsResponse()
                    {
                        FormId = formId,
                        Name = dataEditForm.Name!
                    };

                    var items = await BuildItemsResponseAsync(timeContext, startTime, endTime, formColumnsList, dataEditForm, cancellationToken).ConfigureAwait(false);
                    formItemDetailsResponse.Items = items;
                    formItemDetailsResponse.IsTypeColumnHidden = dataEditForm.IsTypeColumnHidden;
                    // A form is left out when none of its items produced parameters, for example
                    // when every one of its time series was already claimed by another form.
                    if (items.Count > 0)
                    {
                        // Concurrent tasks add to the same List, which is not synchronized on its
                        // own, so each addition takes a lock on it.
                        lock (formDetailsResponses)
                        {
                            formDetailsResponses.Add(formItemDetailsResponse);
                        }
                    }
                })).ConfigureAwait(false);
            }

            return formDetailsResponses;
        }

        public Task SaveTimeSeriesAsync(FormItemsTimeContextRequest timeContext, IEnumerable<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default)
        {
            // The request sequence is materialized before being passed on, and the returned task
            // is handed back without awaiting.
            return formTimeSeriesManager.UpdateTimeSeriesAsync(timeContext, formTimeSeriesList.ToList(), cancellationToken);
        }

        /// <summary>
        /// Returns true only when manual data entry is granted on every time series of the item. It
        /// stops at the first denial, and an item with no time series yields true.
        /// </summary>
        private async Task<bool> CanManageFormItemAsync(DataEditFormItem dataEditFormItem)
        {
            var timeSeriesCollection = dataEditFormItem.GetTimeSeries();

            foreach (var timeSeries in timeSeriesCollection)
            {
                if (!await authorizationChecker.IsGrantedAsync(PlatformHierarchicalPermissions.TimeSeriesManualDataEntry, timeSeries.Id).ConfigureAwait(false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Samples that are invalid or missing are dropped before conversion, so the response can
        /// hold fewer entries than the source column.
        /// </summary>
        private static List<FormDoubleDataSampleResponse> CreateFormDoubleDataSampleResponses(DataSamplesWithColumnId<double> dataSamplesWithColumnId, Quantity quantity)
        {
            return dataSamplesWithColumnId.DataSamples
                .Where(d => d.IsValidAndNotMissing())
                .Select(dataSample => quantity.ConvertAndFormatToDisplayUnit(dataSample))
                .Select(formattedDataSample => new FormDoubleDataSampleResponse(formattedDataSample))
                .ToList();
        }

        /// <summary>
        /// Produces the full type name followed by the simple assembly name, with no version or
        /// culture. For a type N.T in assembly A this gives "N.T, A".
        /// </summary>
        private static string GetTypeNameWithAssemblyInfo<T>()
        {
            return typeof(T).FullName + ", " + typeof(T).Assembly.GetName().Name;
        }

        /// <summary>
        /// Groups and items are visited in their stored order and awaited one at a time, so within
        /// one form an earlier item claims a shared time series before a later one.
        /// </summary>
        private async Task<List<FormItemResponse>> BuildItemsResponseAsync(TimeContext timeContext, DateTime startTime, DateTime? endTime, List<FormColumnRequest> formColumnsList, DataEditForm dataEditForm, CancellationToken cancellationToken)
        {
            var formItemsResponse = new List<FormItemResponse>();

            foreach (DataEditFormGroup group in dataEditForm.Groups)
            {
                foreach (DataEditFormItem dataEditFormItem in group.Items)
                {
                    // Initializers run in written order, so Parameters, which claims the time
                    // series ids, is built before CanManage queries permissions on the same
                    // series.
                    var formItemResponse = new FormItemResponse(dataEditFormItem, group.Name)
                    {
                        Parameters = await CreateParameterResponseAsync(dataEditFormItem, formColumnsList, timeContext, startTime, endTime, cancellationToken).ConfigureAwait(false),
                        CanManage = await CanManageFormItemAsync(dataEditFormItem).ConfigureAwait(false),
                        IsValueConditionFullfilled = dataEditFormItem.IsConditionFullfilled(timeContext.QueryTime)
                    };

                    // Items whose parameter list is empty are dropped; this happens when all of
                    // their time series were already claimed or the item has none.
                    if (formItemResponse.Parameters.Count > 0)
                    {
                        formItemsResponse.Add(formItemResponse);
                    }
                }
            }

            return formItemsResponse;
        }

        /// <summary>
        /// Yields one column response per entry returned for the requested columns, each tagged as
        /// scalar data.
        /// </summary>
        private async Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromScalarTimeSeriesAsync(ScalarTimeSeries scalarTimeSeries, IReadOnlyList<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            var dataSamplesWithColumnId = await formTimeSeriesManager.GetObservedAndForecastDataSamplesWithColumnIdAsync(scalarTimeSeries, formColumns, timeContext, startTime, endTime, cancellationToken).ConfigureAwait(false);
            // The assembly-qualified name tells the consumer which type the Data list holds.
            var dataType = GetTypeNameWithAssemblyInfo<FormDoubleDataSampleResponse>();

            return dataSamplesWithColumnId.Select(dataSamplesWithColumnId =>
            {
                return new FormColumnResponse
                {
                    Id = dataSamplesWithColumnId.ColumnId,
                    Data = CreateFormDoubleDataSampleResponses(dataSamplesWithColumnId, scalarTimeSeries?.Quantity),
                    DataType = dataType,
                    DataSamplesType = FormDataSamplesType.Scalar
                };
            }).ToList();
        }

        /// <summary>
        /// Each table row is read as column 0 for the time span and column 1 for the value. Rows
        /// with no value, and rows whose display formatting returns null, are skipped.
        /// </summary>
        private static IReadOnlyList<FormTableDataSampleResponse> CreateFormTableDataSampleResponses(DataSample<TableField> dataSample, Quantity? quantity)
        {
            return (from row in dataSample.Value.Rows
                    let timeSpan = row.GetDouble(0)
                    let value = row.GetDouble(1)
                    where value.HasValue
                    let formattedDataSample = quantity.ConvertAndFormatToDisplayUnit(value.Value, 10)
                    where formattedDataSample != null
                    select new FormTableDataSampleResponse(timeSpan.Value, formattedDataSample.Value.Value)
                   ).ToList();
        }

        /// <summary>
        /// Mirrors the scalar path, but each sample carries a whole table, so every column entry
        /// becomes a list of per-time table responses.
        /// </summary>
        private async Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromTableTimeSeriesAsync(ScalarTablePatternTimeSeries scalarTablePatternTimeSeries, IReadOnlyList<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            var dataSamplesWithColumnId = await formTimeSeriesManager.GetObservedAndForecastDataSamplesWithColumnIdAsync(scalarTablePatternTimeSeries, formColumns, timeContext, startTime, endTime, cancellationToken).ConfigureAwait(false);
            var dataType = GetTypeNameWithAssemblyInfo<FormTableTimeSeriesResponse>();

            return dataSamplesWithColumnId.Select(dataSamplesWithColumnId =>
            {
                return new FormColumnResponse
                {
                    Id = dataSamplesWithColumnId.ColumnId,
                    Data = dataSamplesWithColumnId.DataSamples
                        .Select(dataSample =>
                        {
                            // Each table sample keeps its own timestamp and status, and the status
                            // is converted through the client loader's mapping.
                            return new FormTableTimeSeriesResponse
                            {
                                Time = dataSample.Time,
                                TabValues = CreateFormTableDataSampleResponses(dataSample, scalarTablePatternTimeSeries?.Quantity),
                                Status = ClientDataLoader.ConvertClientDataSampleStatus(dataSample.Status)
                            };
                        }).ToList(),
                    DataType = dataType,
                    DataSamplesType = FormDataSamplesType.Table
                };
            }).ToList();
        }

        /// <summary>
        /// Dispatches on the runtime type, checking the scalar type first. Because this method is
        /// not async, an unsupported type throws at the call rather than inside the returned task.
        /// </summary>
        private Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromTimeSeriesAsync(ITimeSeries timeSeries, IReadOnlyList<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            if (timeSeries is ScalarTimeSeries scalarTimeSeries)
            {
                return GetColumnResponsesFromScalarTimeSeriesAsync(scalarTimeSeries, formColumns, timeContext, startTime, endTime, cancellationToken);
            }
            else if (timeSeries is ScalarTablePatternTimeSeries scalarTablePatternTimeSeries)
            {
                return GetColumnResponsesFromTableTimeSeriesAsync(scalarTablePatternTimeSeries, formColumns, timeContext, startTime, endTime, cancellationToken);
            }
            else
            {
                throw new InvalidOperationException("timeSeries is not a supported TimeSeries implementation.");
            }
        }

        /// <summary>
        /// Builds at most one parameter per time series of the item, and only for series not yet
        /// claimed during this request.
        /// </summary>
        private async Task<IReadOnlyList<FormParameterResponse>> CreateParameterResponseAsync(DataEditFormItem dataEditFormItem, IReadOnlyList<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<FormParameterResponse>();

            foreach (TimeSeriesBase timeSeries in dataEditFormItem.GetTimeSeries())
            {
                // TryAdd fails when another item or form already claimed this id, so that series
                // is silently skipped here.
                if (processedTimeSeriesGuids.TryAdd(timeSeries.Id, true))
                {
                    bool? isCurrentParameter = null;
                    List<FormImpactedSeriesResponse> impactedSeriesList = new();

                    // Iteration stops at the first impacted series without a value.
                    // isCurrentParameter is overwritten on each pass, so it reflects only the last
                    // series processed; if none are processed it stays null.
                    foreach (var (timeSeriesImpacted, valueToUse) in dataEditFormItem.GetImpactedTimeSeriesAndValues(timeSeries))
                    {
                        if (valueToUse is null)
                        {
                            break;
                        }

                        impactedSeriesList.Add(DataEditTimeSeriesManagerHelper.CreateImpactedSeriesResponse(timeContext, timeSeriesImpacted, valueToUse.Value));

                        // The impacted series is read at the query time, and its sample is
                        // compared with the expected value to decide whether this parameter is the
                        // current one.
                        var dataSample = await timeSeriesManager.GetDataSampleAsync(timeSeriesImpacted, new InstantTimeSeriesQuery(timeContext.QueryTime), cancellationToken).ConfigureAwait(false);
                        isCurrentParameter = DataEditTimeSeriesManagerHelper.IsTimeSeriesCurrentParameter(dataSample, valueToUse.Value);
                    }

                    var (min, max) = DataEditTimeSeriesManagerHelper.GetScaledMinAndMax(dataEditFormItem, timeSeries);

                    // A missing end time stays null after the conditional access, so the
                    // open-ended query is preserved.
                    var columns = await GetColumnResponsesFromTimeSeriesAsync(timeSeries, formColumns, timeContext, startTime.TruncateMillisecond(), endTime?.TruncateMillisecond(), cancellationToken).ConfigureAwait(false);
                    // The item's type name takes precedence over the series name. The symbol falls
                    // back to an empty string when the quantity, display configuration or unit is
                    // absent, and a parameter with no impacted series counts as current.
                    var formParameterResponse = new FormParameterResponse
                    {
                        Id = timeSeries.Id,
                        Name = dataEditFormItem.GetTypeName() ?? timeSeries.Name,
                        Min = min,
                        Max = max,
                        ImpactedSeries = impactedSeriesList,
                        IsCurrentParameter = isCurrentParameter ?? true,
                        SymbolQuantity = timeSeries.Quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? string.Empty,
                        Columns = columns
                    };

                    resultList.Add(formParameterResponse);
                }
            }

            return resultList;
        }
    }
}
