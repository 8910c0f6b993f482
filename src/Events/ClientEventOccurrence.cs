/*
 * A mutable record for one event occurrence: its start and end times and an optional formatted
 * value to display.
 */
#nullable enable

using System;

using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Events;

public sealed record ClientEventOccurrence
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public ClientFormattedDoubleValue? DisplayValue { get; set; }
}
