/*
 * Adds a start and an end time to the base web data query.
 */
using System;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Data;

public class EditFormQuery : WebDataQueryBase
{
    public DateTime StartTime { get; set; }
    
    public DateTime EndTime { get; set; }
}
