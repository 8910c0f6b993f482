using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Influx.Client;
using FendaVia.Influx.WebApi.DataEdit;

namespace FendaVia.Influx.WebApi
{
	/// <summary>
	/// Builds the form, item, parameter and column answers of data-entry forms, and saves form
	/// edits.
	/// </summary>
	public interface IDataEditTimeSeriesManager
	{
		Task<IReadOnlyList<FormDetailsResponse>> GetTimeSeriesFromFormsAsync(IEnumerable<Guid> formIds, IEnumerable<FormColumnRequest> formColumns, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default);

		Task SaveTimeSeriesAsync(FormItemsTimeContextRequest timeContext, IEnumerable<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default);
	}
}
