using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.WebApi.DataEdit;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Reads the observed and forecast samples of a series for form columns, and saves form edits.
	/// </summary>
	public interface IFormTimeSeriesManager
	{
		Task<IReadOnlyList<DataSamplesWithColumnId<T>>> GetObservedAndForecastDataSamplesWithColumnIdAsync<T>(TimeSeriesBase<T> timeSeriesBase, IEnumerable<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default);

		Task UpdateTimeSeriesAsync(FormItemsTimeContextRequest formTimeContext, IReadOnlyList<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default);
	}
}
