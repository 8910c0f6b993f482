/*
 * Serves the data-edit HTTP endpoints. Form listing, form time-series reads and form time-series
 * saves are passed straight to the form and time-series managers. The scalar read builds one
 * DataEditTimeSeries per scalar source: enumerating legacy series are read directly with their
 * per-status records and comments, and any other source uses its own query. The scalar save runs
 * inside a single compute dispatcher. For each posted series it merges the user's samples with the
 * stored ones, saves them, queues a compute over the edited window, and then locks or unlocks the
 * series.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.MeasurementUnits;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security.Permissions;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi.DataEdit
{
    [Route("api/dataEdit")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class DataEditController : ControllerBase
    {
        /// <summary>
        /// Creates the compute dispatcher used by the save endpoint; each save request gets its own
        /// dispatcher.
        /// </summary>
        private readonly IComputeDispatcherFactory dispatcherFactory;
        private readonly IExecutionEntityStore entityStore;
        private readonly ITimeSeriesDataContainerManager timeSeriesDataContainerManager;
        private readonly IDataSamplesCommentManager dataSamplesCommentManager;
        private readonly IDataEditTimeSeriesManager dataEditTimeSeriesManager;
        private readonly IDataEditFormManager dataEditFormManager;
        private readonly ILogger<DataEditController> logger;

        public DataEditController(IComputeDispatcherFactory dispatcherFactory, IExecutionEntityStore entityStore, ITimeSeriesDataContainerManager timeSeriesDataContainerManager, IDataSamplesCommentManager dataSamplesCommentManager, IDataEditTimeSeriesManager dataEditTimeSeriesManager, IDataEditFormManager dataEditFormManager, ILogger<DataEditController> logger)
        {
            // Only the dispatcher factory goes through this check; the other dependencies are
            // stored as they are passed in.
            ValidationHelper.IsNotNull(dispatcherFactory, null);
            this.dispatcherFactory = dispatcherFactory;
            this.entityStore = entityStore;
            this.timeSeriesDataContainerManager = timeSeriesDataContainerManager;
            this.dataSamplesCommentManager = dataSamplesCommentManager;
            this.dataEditTimeSeriesManager = dataEditTimeSeriesManager;
            this.dataEditFormManager = dataEditFormManager;
            this.logger = logger;
        }

        /// <summary>
        /// Get Time Series from given form items
        /// </summary>
        /// <param name="formItemsRequest">formItemsRequest</param>
        /// <returns>Form details</returns>
        [HttpPost]
        [Route("forms/time-series")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IReadOnlyList<FormDetailsResponse>>> GetTimeSeriesFromForms([FromBody] FormItemsRequest formItemsRequest)
        {
            // Model binding failures return 400 with the collected errors before any manager is
            // called.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The form ids, the columns and the form time context (kind, start, end) are passed to
            // the time-series manager unchanged.
            var result = await dataEditTimeSeriesManager.GetTimeSeriesFromFormsAsync(formItemsRequest.FormsId,
                formItemsRequest.FormColumns,
                formItemsRequest.FormTimeContext.TimeContext,
                formItemsRequest.FormTimeContext.StartTime,
                formItemsRequest.FormTimeContext.EndTime).ConfigureAwait(false);

            return Ok(result);
        }

        /// <summary>
        /// Update the time series data from given form items
        /// </summary>
        /// <param name="formTimeSeriesRequest">formTimeSeriesRequest</param>
        /// <returns>Status code</returns>
        [HttpPut("forms/time-series")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult> UpdateTimeSeries([FromBody] UpdateFormTimeSeriesRequest formTimeSeriesRequest)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The manager receives the whole time context and series list; on success the endpoint
            // returns 204 with no body.
            await dataEditTimeSeriesManager.SaveTimeSeriesAsync(formTimeSeriesRequest.FormTimeContext, formTimeSeriesRequest.TimeSeries).ConfigureAwait(false);

            return NoContent();
        }

        /// <summary>
        /// Get forms details
        /// </summary>
        /// <returns>Form details</returns>
        [HttpGet("forms")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IReadOnlyList<FormDetailsResponse>>> GetAllFormsDetails()
        {
            // Task.Run moves the synchronous form lookup onto the thread pool so the action can
            // await it.
            var result = await Task.Run(() => dataEditFormManager.GetAllFormsDetails()).ConfigureAwait(false);

            return Ok(result);
        }

        /// <summary>
        /// Reads scalar samples for the edit grid over the requested window.
        /// </summary>
        [HttpPost]
        [Route("scalarDouble")]
        public async Task<DataEdit> GetDataEditScalarDoubleDataSamples([FromBody] WebDataSamplesQuery query)
        {
            var stopwatch = Stopwatch.StartNew();
            // Comments are searched over the requested interval in UTC, before the end time is
            // clamped to now.
            var criteria = new DataSamplesCommentCriteria(new IntervalTime(query.StartTime.ToUniversalTime(), query.EndTime.ToUniversalTime()));
            var results = new List<DataEditTimeSeries>();
            // The same query object is later passed to each non-enumerating source, so those
            // sources are asked for unsimplified data.
            query.DisableDataSimplification = true;
            var startTime = query.StartTime.ToUniversalTime();
            var endTime = query.EndTime.ToUniversalTime();
            // Clamps the end to the current time in seconds: a request ending tomorrow is read
            // only up to now, and the response reports that clamped end.
            if (endTime > DateTimeHelper.UtcNowInSeconds)
                endTime = DateTimeHelper.UtcNowInSeconds;
            // The default container is fetched once per request and reused for every comment
            // lookup.
            var timeSeriesDataContainer = timeSeriesDataContainerManager.GetDefaultAsync().GetAwaiter().GetResult();
            // Only scalar data sources produce entries; other source kinds in the request are
            // skipped.
            foreach (var source in query.DataSources.OfType<ScalarDataSource>())
            {
                var isResultSet = false;
                // Enumerating legacy series are read directly with IncludeRecordByStatus so
                // per-status records reach the response, and their comments are attached.
                if (source is ScalarTimeSeriesDataSourceLegacy { DataSamplesType: DataSamplesTypes.Enumerating } timeSeriesSource)
                {
                    var timeSeries = entityStore.GetEntity<ScalarTimeSeries>(timeSeriesSource.TimeSeriesId);
                    var intervalQuery = new IntervalTimeSeriesQuery(startTime, endTime) { IncludeRecordByStatus = true };
                    var dataSamples = await timeSeries.GetDataSamplesAsync(intervalQuery).ConfigureAwait(false);
                    var comments = await dataSamplesCommentManager.FindAsync(timeSeriesDataContainer, timeSeries, criteria).ConfigureAwait(false);
                    results.Add(new DataEditTimeSeries(timeSeries, dataSamples, comments));
                    isResultSet = true;
                }

                // Any other scalar source falls back to its own query through a fresh data source
                // context and carries no comments.
                if (!isResultSet)
                {
                    results.Add(new DataEditTimeSeries(await source.GetDataAsync(CreateDataSourceContext(), query).ConfigureAwait(false)));
                }
            }
            stopwatch.Stop();
            logger.LogInformation("Scalar data samples edit query executed in {ElapsedTime}ms", stopwatch.ElapsedMilliseconds);
            return new DataEdit
            {
                StartTime = startTime,
                EndTime = endTime,
                Data = results.ToArray()
            };
        }

        /// <summary>
        /// Saves edited scalar samples for every series in the posted window.
        /// </summary>
        [HttpPost]
        [Route("scalardouble/save")]
        public async Task<ActionResult> SaveDataEditScalarDoubleDataSamples([FromBody] DataEdit data)
        {
            var stopwatch = Stopwatch.StartNew();
            // Sets the thread principal to the request's user before any save or compute runs.
            System.Threading.Thread.CurrentPrincipal = User;
            var timeSeriesDataContainer = timeSeriesDataContainerManager.GetDefaultAsync().GetAwaiter().GetResult();
            // The dispatcher is created before any series is saved and disposed only after every
            // series has been processed, so all appended computes belong to it.
            using (var compute = dispatcherFactory.Create("Save scalar data sample"))
            {
                // Milliseconds are dropped from both bounds; the same truncated bounds are used
                // for reading existing data and for the compute window.
                var startTime = data.StartTime.ToUniversalTime().TruncateMillisecond();
                var endTime = data.EndTime.ToUniversalTime().TruncateMillisecond();
                foreach (var timeSeriesData in data.Data)
                {
                    // Series are saved one after another; an exception from one series stops the
                    // loop and propagates out of the request.
                    await SaveAndComputeTimeSeriesDataAsync(timeSeriesDataContainer, compute, startTime, endTime, timeSeriesData);
                }
            }
            stopwatch.Stop();
            logger.LogInformation("Scalar data save executed in {ElapsedTime}ms", stopwatch.ElapsedMilliseconds);
            return NoContent();
        }

        /// <summary>
        /// Saves one series and queues its compute, then applies the lock state sent by the client.
        /// </summary>
        private async Task SaveAndComputeTimeSeriesDataAsync(TimeSeriesDataContainer timeSeriesDataContainer, Lordetro.Em2s.Application.TimeSeries.IComputeDispatcher compute, DateTime startTime, DateTime endTime, DataEditTimeSeries timeSeriesData)
        {
            var timeSeries = entityStore.GetEntity<ScalarTimeSeries>(timeSeriesData.TimeSeriesInformation.Id);
            // An unknown id throws. A series with no posted samples is skipped entirely: nothing
            // is saved, no compute is queued and its lock state is unchanged.
            if (timeSeries is null)
                throw new InvalidOperationException($"No time series matches the Id : {timeSeriesData.TimeSeriesInformation.Id}");
            if (timeSeriesData.DataSamples.Length == 0)
                return;
            var dataSamples = await BuildSamplesToSaveAsync(timeSeriesDataContainer, timeSeries, timeSeriesData, startTime, endTime).ConfigureAwait(false);
            await timeSeries.SaveDataSamplesAsync(dataSamples).ConfigureAwait(false);
            compute.AppendObservedCompute(startTime, endTime, timeSeries);
            // When samples are saved, the lock always follows the client: a LockDate locks at that
            // second, and an absent LockDate unlocks the series.
            if (timeSeriesData.TimeSeriesInformation.LockDate.HasValue)
            {
                await timeSeries.LockDataSamplesAsync(timeSeriesData.TimeSeriesInformation.LockDate.Value.TruncateMillisecond()).ConfigureAwait(false);
            }
            else
            {
                await timeSeries.UnlockDataSamplesAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Merges the user's samples with the stored ones and returns the samples to write. It also
        /// records per-sample comments as a side effect.
        /// </summary>
        private async Task<List<DataSample<double>>> BuildSamplesToSaveAsync(TimeSeriesDataContainer timeSeriesDataContainer, ScalarTimeSeries timeSeries, DataEditTimeSeries timeSeriesData, DateTime startTime, DateTime endTime)
        {
            var correctedEndTime = BoundQueryEndtime(timeSeriesData, endTime);
            // Stored samples are indexed by timestamp so each user sample can be matched to the
            // existing record at the same time.
            var existingData = (await timeSeries.GetDataSamplesAsync(new IntervalTimeSeriesQuery(startTime, correctedEndTime) { IncludeRecordByStatus = true }).ConfigureAwait(false)).ToDictionary(ds => ds.Time, ds => ds);
            var filteredSamples = timeSeriesData.DataSamples.Where(sample => sample.Value.Value != null && sample.Time <= correctedEndTime); //Condition added to prevent saving data samples with a time greater than 'now'
            // When the series is locked, user samples earlier than the lock time are dropped
            // before building anything.
            var lockTime = await timeSeries.GetLockTimeAsync(timeSeriesDataContainer).ConfigureAwait(false);
            if (lockTime.HasValue)
            {
                filteredSamples = filteredSamples.Where(e => e.Time >= lockTime.Value);
                logger.LogWarning("Timeseries {TimeSeriesName} is locked, samples will only be saved after {LockTime}", timeSeries.GetInfluxFullName(), lockTime.Value);
            }
            var dataSamples = new List<DataSample<double>>();
            foreach (var userSample in filteredSamples)
            {
                var time = userSample.Time.ToUniversalTime();
                // Converts the edited value from the display unit back to the quantity's unit; if
                // the quantity, display configuration or display unit is null, the value is used
                // as entered.
                double sampleValue = timeSeries.Quantity?.DisplayConfiguration?.DisplayUnit?.ConvertTo(userSample.Value.Value!.Value, timeSeries.Quantity.Unit) ?? userSample.Value.Value!.Value; // edited in display unit
                // A sample counts as valid unless the user status is Invalid or
                // ManuallyInvalidated.
                var isValid = userSample.ValidityStatus is not DataEditSampleStatus.Invalid and not DataEditSampleStatus.ManuallyInvalidated;
                DataSample<double>? sample = null;
                // A matching stored sample that is not missing is merged through BuildSample and
                // removed from the index, so the zero-value pass below cannot add it again.
                if (existingData.TryGetValue(time, out var existingSample) && existingSample.IsNotMissing())
                {
                    sample = BuildSample(userSample, sampleValue, isValid, existingSample);
                    existingData.Remove(time);
                }
                else //user saved sample not present in db in raw status and should be saved anyway with user status
                {
                    // With no stored sample, or only a missing one, the user's value is written as
                    // a new User-status sample.
                    sample = new DataSampleBuilder<double>(time, sampleValue)
                        .WithValidity(isValid)
                        .WithStatus(DataSampleStatus.User)
                        .Build();
                }
                dataSamples.Add(sample);
                // Each non-empty comment is stored separately under the "Default" category and
                // attached to that single timestamp.
                if (!string.IsNullOrEmpty(userSample.Comments?.Comment))
                {
                    var times = new List<DateTime> { time };
                    var comment = new DataSamplesCommentCreation("Default", userSample.Comments.Comment, times);
                    await dataSamplesCommentManager.AddAsync(timeSeriesDataContainer, timeSeries, comment).ConfigureAwait(false);
                }
            }

            //user may have set a sample value to 0 while it was missing. Data is seen as present.
            //If not saved there will be no trace that user actually set raw data to 0, preventing any computation from ever filling in the missing gap.
            //we need to save 0 values as raw
            foreach (var sample in filteredSamples.Where(sample => sample.Value.Value == 0))
            {
                // For each zero-valued user sample whose stored record is still a missing Raw one,
                // a copy of that stored record is also appended to the save list.
                var time = sample.Time.ToUniversalTime();
                if (existingData.TryGetValue(time, out var existingSample) && existingSample.IsMissing && existingSample.Status == DataSampleStatus.Raw)
                {
                    dataSamples.Add(new DataSampleBuilder<double>(existingSample).Build());
                    existingData.Remove(time);
                }
            }
            return dataSamples;
        }

        private static DateTime BoundQueryEndtime(DataEditTimeSeries timeSeriesData, DateTime endTime)
        {
            // Example: endTime 10:00, latest posted sample 10:15, now 10:10. The latest sample is
            // later than endTime, so the query end becomes 10:15, and it is then capped to 10:10.
            var latestTimeStampSentByFrontEnd = timeSeriesData.DataSamples?.Length > 0 ? timeSeriesData.DataSamples.Max(ds => ds.Time) : endTime;
            var queryEndTime = latestTimeStampSentByFrontEnd > endTime ? latestTimeStampSentByFrontEnd : endTime; //end time is not necessarely in data samples collection, but has to be in query
            queryEndTime = queryEndTime > DateTimeHelper.UtcNowInSeconds ? DateTimeHelper.UtcNowInSeconds : queryEndTime;
            return queryEndTime;
        }

        /// <summary>
        /// Starts from the stored sample and overwrites only what the user changed; the status
        /// becomes User only if something was written.
        /// </summary>
        private static DataSample<double> BuildSample(DataEditSample userSample, double sampleValue, bool isValid, DataSample<double> sample)
        {
            var sampleBuilder = new DataSampleBuilder<double>(sample);
            bool mustSave = false;
            // Values are compared at 8 decimals: a stored 1.0 and an edited 1.000000001 are
            // treated as equal, so the value is left unchanged.
            if (Math.Round(sample.Value, 8) != Math.Round(sampleValue, 8))
            {
                sampleBuilder.WithValue(sampleValue);
                mustSave = true;
            }
            // Validity is rewritten when it differs, and also whenever the user explicitly
            // validated or invalidated the sample, even if the flag itself stays the same.
            if (sample.IsValid != isValid || userSample.ValidityStatus == DataEditSampleStatus.ManuallyInvalidated || userSample.ValidityStatus == DataEditSampleStatus.ManuallyValidated)
            {
                sampleBuilder.WithValidity(isValid);
                mustSave = true;
            }
            // Without a change the builder copies the stored sample with its original status, so
            // saving it leaves the record as it was.
            if (mustSave)
            {
                sampleBuilder.WithStatus(DataSampleStatus.User);
            }
            return sampleBuilder.Build();
        }

        private IInfluxDataSourceContext CreateDataSourceContext()
        {
            return new InfluxDataSourceContext(entityStore);
        }
    }
}
