/*
 * Supplies a read-only list of data edit form details.
 */
using System.Collections.Generic;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
	public interface IDataEditFormManager
	{
		IReadOnlyList<FormDetailsResponse> GetAllFormsDetails();
	}
}
