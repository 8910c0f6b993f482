/*
 * Reads a time series' observed samples, and optionally its forecast samples, for each requested
 * form column, and writes edited form data back. Reads run one task per column; each task sets
 * that column's simulation and merges three parts: the sample just before startTime, the interval
 * up to the query time, and one forecast's samples up to endTime. Writes handle each form time
 * series in turn: they find the form item holding the series and convert the form data into
 * observed and forecast samples. Unless most recent values are used, the existing range is deleted
 * first; the new samples are then saved, and computes are appended to one dispatcher shared by the
 * whole batch.
 */
using System.Linq;

using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Simulation;
using FendaVia.Influx.Users;

using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.WebApi.DataEdit
{
    using System;

    using FendaVia.Em2s;
    using FendaVia.Em2s.Execution;
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Em2s.TimeSeries.ForecastData;
    using FendaVia.Em2s.TimeSeries.Sql;

    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Keeps no mutable state; every field is assigned once in the constructor.
    /// </summary>
    internal sealed class FormTimeSeriesManager : IFormTimeSeriesManager
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly ITimeSeriesManager timeSeriesManager;
        private readonly ITimeSeriesForecastDataManager forecastTimeSeriesManager;
        /// <summary>
        /// Used both to mark a simulation as Updating and to find the current simulation's data
        /// container for forecast deletion.
        /// </summary>
        private readonly IInfluxSimulationManager influxSimulationManager;
        private readonly IComputeDispatcherFactory dispatcherFactory;
        private readonly IUserPreferencesManager userPreferencesManager;
        /// <summary>
        /// Supplies the double and binary forecast repositories, chosen by time series kind in
        /// SaveAndDeleteDataSamplesFromTimeSeriesAndFormDataAsync.
        /// </summary>
        private readonly IInfluxForecastsSqlRepositoryFactory forecastsSqlRepositoryFactory;
        private readonly ITimeSeriesDataContainerManager timeSeriesDataContainerManager;
        /// <summary>
        /// Read only to get the default simulation's id, so that the default simulation is never
        /// marked Updating.
        /// </summary>
        private readonly ISimulationManager simulationManager;

        public FormTimeSeriesManager(IExecutionEntityStore entityStore, ITimeSeriesManager timeSeriesManager, ITimeSeriesForecastDataManager forecastTimeSeriesManager, IInfluxSimulationManager influxSimulationManager, IComputeDispatcherFactory dispatcherFactory,
            IUserPreferencesManager userPreferencesManager, IInfluxForecastsSqlRepositoryFactory forecastsSqlRepositoryFactory, ITimeSeriesDataContainerManager timeSeriesDataContainerManager,
            ISimulationManager simulationManager)
        {
            this.entityStore = entityStore;
            this.timeSeriesManager = timeSeriesManager;
            this.forecastTimeSeriesManager = forecastTimeSeriesManager;
            this.influxSimulationManager = influxSimulationManager;
            this.dispatcherFactory = dispatcherFactory;
            this.userPreferencesManager = userPreferencesManager;
            this.forecastsSqlRepositoryFactory = forecastsSqlRepositoryFactory;
            this.timeSeriesDataContainerManager = timeSeriesDataContainerManager;
            this.simulationManager = simulationManager;
        }

        /// <summary>
        /// Task.WhenAll keeps the input order, so result i belongs to the i-th column whatever
        /// order the queries finish in. The Capture scope is disposed only after every column task
        /// has completed.
        /// </summary>
        public async Task<IReadOnlyList<DataSamplesWithColumnId<T>>> GetObservedAndForecastDataSamplesWithColumnIdAsync<T>(TimeSeriesBase<T> timeSeriesBase, IEnumerable<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            using (InfluxAsyncQueryOptions.Capture())
            {
                return await Task.WhenAll(
                    formColumns.Select(
                        async column =>
                        {
                            // Runs before the lambda's first await, so the query below starts
                            // under this column's SimulationId. Two columns on the same series can
                            // therefore read from different simulations.
                            InfluxAsyncQueryOptions.SetSimulation(column.SimulationId);

                            return await this.CreateObservedAndForecastDataSamplesWithColumnIdFrom(timeSeriesBase, column.Id, timeContext, startTime, endTime, cancellationToken).ConfigureAwait(false);
                        })).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Requires a non-null list with no null entries. Items are awaited one after another, so
        /// each series finishes its deletes and saves before the next series starts.
        /// </summary>
        public async Task UpdateTimeSeriesAsync(FormItemsTimeContextRequest formTimeContext, IReadOnlyList<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(formTimeSeriesList);
            ValidationHelper.AllItemsAreNotNull(formTimeSeriesList);

            // Held until the method returns, so computes appended for every series in the loop
            // reach this single dispatcher before it is disposed.
            using var dispatcher = this.dispatcherFactory.Create(nameof(FormTimeSeriesManager), true);
            
            if (InfluxAsyncQueryOptions.SimulationId.HasValue)
            {
                // Only a non-default simulation is marked Updating; with no ambient simulation, or
                // with the default one, the status is left alone.
                if (InfluxAsyncQueryOptions.SimulationId.Value != this.simulationManager.GetDefault().Id)
                {
                    this.influxSimulationManager.SetSimulationStatus(InfluxAsyncQueryOptions.SimulationId.Value, InfluxUserSimulationStatus.Updating);
                }
            }

            foreach (var formTimeSeries in formTimeSeriesList)
            {
                // Throws InvalidOperationException for an id that is not in the entity store,
                // which stops the rest of the batch.
                var timeSeries = this.GetTimeSeriesBaseFromId(formTimeSeries.TimeSeriesId);

                var form = this.entityStore.TryGetEntity<DataEditForm>(formTimeSeries.EditFormId);

                // A missing form or missing Groups makes item null through the ?. chain.
                // SingleOrDefault throws if more than one item in the form references this series.
                var item = form?.Groups?.SelectMany(group => group.Items)
                    .SingleOrDefault(item => item.GetTimeSeries().Any(itemTimeSeries => itemTimeSeries == timeSeries));

                await this.SaveAndDeleteDataSamplesFromTimeSeriesAndFormDataAsync(dispatcher, timeSeries, formTimeSeries.Data, formTimeContext, item, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds the observed part from an instant sample one second before startTime plus the
        /// interval from startTime to the query time. For example, a startTime of 10:00:00 probes
        /// 09:59:59 and then reads 10:00:00 to the query time. Forecast samples are added only when
        /// endTime is given.
        /// </summary>
        private async Task<IReadOnlyList<DataSample<T>>> GetObservedAndForecastDataSamplesAsync<T>(TimeSeriesBase<T> timeSeriesBase, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            var timeOfReference = timeContext.QueryTime;

            ForecastDataSamples<T> forecastDataSamples = null;
            var observedDataSamples = new List<DataSample<T>>();

            var instantDataSample = await this.timeSeriesManager.GetDataSampleAsync(timeSeriesBase, new InstantTimeSeriesQuery(startTime.AddSeconds(-1)), cancellationToken).ConfigureAwait(false);
            // The probe may find nothing. In that case the list starts directly with the interval
            // samples.
            if (instantDataSample != null)
            {
                observedDataSamples.Add(instantDataSample);
            }

            observedDataSamples.AddRange(await this.timeSeriesManager.GetDataSamplesAsync(timeSeriesBase, new IntervalTimeSeriesQuery(startTime, timeOfReference), cancellationToken).ConfigureAwait(false));

            // With no endTime, forecastDataSamples stays null and the helper receives only
            // observed samples.
            if (endTime is not null)
            {
                // Both bounds are the query time. When this returns no forecasts, no forecast
                // samples are requested at all.
                var forecasts = await this.forecastTimeSeriesManager.GetForecastsAsync(timeSeriesBase, new ForecastIntervalQuery(timeOfReference, timeOfReference), cancellationToken).ConfigureAwait(false);
                if (forecasts.Count > 0)
                {
                    forecastDataSamples = await this.forecastTimeSeriesManager.GetDataSamplesAsync(
                        timeSeriesBase,
                        new TimeSeriesForecastDataIntervalQuery(timeOfReference, new IntervalTimeSeriesQuery(timeOfReference, endTime.Value)),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            return FormTimeSeriesManagerHelper.AggregateDataSamplesFromObservedAndForecastDataSamples(observedDataSamples, forecastDataSamples, timeOfReference);
        }

        /// <summary>
        /// Pairs the samples with the column id, so callers can match each result to its requesting
        /// column.
        /// </summary>
        private async Task<DataSamplesWithColumnId<T>> CreateObservedAndForecastDataSamplesWithColumnIdFrom<T>(TimeSeriesBase<T> timeSeriesBase, int columnId, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
        {
            return new DataSamplesWithColumnId<T>()
            {
                ColumnId = columnId,
                DataSamples = await this.GetObservedAndForecastDataSamplesAsync(timeSeriesBase, timeContext, startTime, endTime, cancellationToken).ConfigureAwait(false),
            };
        }

        /// <summary>
        /// Builds a single deletion entry covering startTime to endTime for one series, and uses
        /// default deletion options.
        /// </summary>
        private Task DeleteObservedDataSamplesAsync<T>(TimeSeriesBase<T> timeSeriesBase, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default)
        {
            var deletionCriteria = new TimeSeriesDataSamplesDeletionCriteria();

            var deletionCriterion = new DataSamplesDeletionCriteria(startTime, endTime);
            deletionCriteria.TimeSeries.Add(new TimeSeriesDataSamplesDeletion(timeSeriesBase, deletionCriterion));

            return this.timeSeriesManager.DeleteDataSamplesAsync(deletionCriteria, new TimeSeriesDataSamplesDeletionOptions(), cancellationToken);
        }

        /// <summary>
        /// Returns a one-element list. It holds the current simulation's data container, or the
        /// default container when there is no simulation or it has none. It throws
        /// InvalidOperationException when no default container exists either.
        /// </summary>
        private async Task<IReadOnlyList<int>> GetCurrentDataContainerIdAsync(CancellationToken cancellationToken = default)
        {
            var simulation = this.influxSimulationManager.GetSimulationFromCurrentContext();

            var dataContainerIds = new List<int>();

            if (simulation?.TimeSeriesDataContainer == null)
            {
                var dataContainer = await this.timeSeriesDataContainerManager.GetDefaultAsync(cancellationToken).ConfigureAwait(false);
                if (dataContainer == null)
                {
                    throw new InvalidOperationException("No DataContainer exists");
                }

                dataContainerIds.Add(dataContainer.Id);
            }
            else
            {
                dataContainerIds.Add(simulation.TimeSeriesDataContainer.Id);
            }

            return dataContainerIds;
        }

        private async Task DeleteForecastDataSamplesAsync<T>(IInfluxForecastsSqlRepository specializedForecastsSqlRepository, TimeSeriesBase<T> timeSeriesBase, DateTime deletionTime, CancellationToken cancellationToken = default)
        {
            // We also need to delete the ones in the future because we delete the observed data after the query time
            var forecastDeletionCriteria = new ForecastDeletionCriteria
            {
                DeletionTime = deletionTime,
                DeletionTimeQueryType = ForecastDeletionTimeQueryType.InferiorOrEqualToDeletionTime,
            };

            // The list form matches DeleteForecastsAsync, which takes a collection of container
            // ids.
            IReadOnlyList<int> dataContainerIds = await this.GetCurrentDataContainerIdAsync(cancellationToken).ConfigureAwait(false);

            await specializedForecastsSqlRepository.DeleteForecastsAsync(forecastDeletionCriteria, timeSeriesBase, dataContainerIds, cancellationToken).ConfigureAwait(false);
        }

        private TimeSeriesObservedAndForecastDataSamples<double> GetDoubleTimeSeriesDataSamplesFromFormData(ScalarTimeSeries scalarTimeSeries, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext, DataEditFormItem dataEditFormItem, CancellationToken cancellationToken = default)
        {
            // The pattern-matching caller always passes a non-null series here.
            if (scalarTimeSeries is null)
            {
                return null;
            }

            // Only the double path receives the form item; the table variant below builds its
            // samples without it.
            return FormTimeSeriesManagerHelper.CreateDoubleTimeSeriesObservedAndForecastDataSamples(scalarTimeSeries, formDataList, formTimeContext, dataEditFormItem, cancellationToken);
        }

        private TimeSeriesObservedAndForecastDataSamples<TableField> GetTableTimeSeriesDataSamplesFromFormData(ScalarTablePatternTimeSeries tablePatternTimeSeries, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext,
            CancellationToken cancellationToken = default)
        {
            if (tablePatternTimeSeries is null)
            {
                return null;
            }

            return FormTimeSeriesManagerHelper.CreateTableValueTimeSeriesObservedAndForecastDataSamples(tablePatternTimeSeries, formDataList, formTimeContext, cancellationToken);
        }

        private async Task SaveAndDeleteDataSamplesAsync<T>(IComputeDispatcher dispatcher, TimeSeriesObservedAndForecastDataSamples<T> timeSeriesObservedAndForecastDataSamples, IInfluxForecastsSqlRepository forecastsSqlRepository,
            FormItemsTimeContextRequest formTimeContext, CancellationToken cancellationToken)
        {
            // When most recent values are not used, EndTime must have a value, because .Value
            // throws InvalidOperationException on null. Deleting before saving keeps the new
            // samples in the range from being removed. Observed data is cleared from StartTime to
            // EndTime, while forecasts are cleared only up to the query time.
            if (!formTimeContext.TimeContext.UseMostRecentValues)
            {
                var endTime = formTimeContext.EndTime.Value;
                await this.DeleteObservedDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries, formTimeContext.StartTime.TruncateMillisecond(), endTime.TruncateMillisecond(), cancellationToken).ConfigureAwait(false);
                await this.DeleteForecastDataSamplesAsync(forecastsSqlRepository, timeSeriesObservedAndForecastDataSamples.TimeSeries, formTimeContext.TimeContext.QueryTime, cancellationToken).ConfigureAwait(false);
            }

            // A null list compares as false here, so nothing is saved or dispatched. A compute is
            // appended only after its samples have been saved.
            if (timeSeriesObservedAndForecastDataSamples.ObservedDataSamples?.Count > 0)
            {
                await this.timeSeriesManager.SaveDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries, timeSeriesObservedAndForecastDataSamples.ObservedDataSamples, cancellationToken).ConfigureAwait(false);

                dispatcher.AppendObservedCompute(timeSeriesObservedAndForecastDataSamples.ObservedDataSamples, timeSeriesObservedAndForecastDataSamples.TimeSeries);
            }

            if (timeSeriesObservedAndForecastDataSamples.ForecastDataSamples?.DataSamples.Count > 0)
            {
                await this.forecastTimeSeriesManager.SaveDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries, timeSeriesObservedAndForecastDataSamples.ForecastDataSamples, cancellationToken).ConfigureAwait(false);

                // The forecast compute is keyed by the saved forecast's own time, not by the
                // form's query time.
                dispatcher.AppendForecastCompute(timeSeriesObservedAndForecastDataSamples.ForecastDataSamples.DataSamples, timeSeriesObservedAndForecastDataSamples.ForecastDataSamples.Forecast.Time, timeSeriesObservedAndForecastDataSamples.TimeSeries);
            }
        }

        private async Task SaveAndDeleteDataSamplesFromTimeSeriesAndFormDataAsync(IComputeDispatcher dispatcher, TimeSeriesBase timeSeriesBase, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext, DataEditFormItem dataEditFormItem, CancellationToken cancellationToken = default)
        {
            // Scalar series use the double forecast repository and table-pattern series use the
            // binary one. Any other TimeSeriesBase matches neither branch, so nothing is deleted
            // or saved for it.
            if (timeSeriesBase is ScalarTimeSeries scalarTimeSeries)
            {
                var timeSeriesObservedAndForecastDataSamples = this.GetDoubleTimeSeriesDataSamplesFromFormData(scalarTimeSeries, formDataList, formTimeContext, dataEditFormItem, cancellationToken);
                
                await this.SaveAndDeleteDataSamplesAsync(dispatcher, timeSeriesObservedAndForecastDataSamples, this.forecastsSqlRepositoryFactory.DoubleForecastsSqlRepository, formTimeContext, cancellationToken).ConfigureAwait(false);
            }
            else if (timeSeriesBase is ScalarTablePatternTimeSeries tablePatternTimeSeries)
            {
                var timeSeriesObservedAndForecastDataSamples = this.GetTableTimeSeriesDataSamplesFromFormData(tablePatternTimeSeries, formDataList, formTimeContext, cancellationToken);

                await this.SaveAndDeleteDataSamplesAsync(dispatcher, timeSeriesObservedAndForecastDataSamples, this.forecastsSqlRepositoryFactory.BinaryForecastsSqlRepository, formTimeContext, cancellationToken).ConfigureAwait(false);

            }
        }

        /// <summary>
        /// Expects a non-null id and throws InvalidOperationException, naming the id, when the
        /// store has no such time series.
        /// </summary>
        private TimeSeriesBase GetTimeSeriesBaseFromId(Guid? timeSeriesId)
        {
            ValidationHelper.IsNotNull(timeSeriesId);

            var timeSeries = this.entityStore.TryGetEntity<TimeSeriesBase>(timeSeriesId.Value);
            if (timeSeries == null)
            {
                throw new InvalidOperationException($"Cannot get TimeSeries with id : {timeSeriesId.Value}");
            }

            return timeSeries;
        }
        
    }
}
