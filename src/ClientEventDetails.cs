using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

/// <summary>
/// A class with all details necessary to create a web client event.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public sealed record ClientEventDetails
{
    /// <summary>
    /// Each member is serialized under its property name, so renaming a property changes the wire
    /// contract for every client.
    /// </summary>
    [DataMember]
    public ClientEvent Event { get; set; }

    [DataMember]
    public EntityInfo Entity { get; set; }

    [DataMember]
    public DateTime ChartStartTime { get; set; }

    [DataMember]
    public DateTime ChartEndTime { get; set; }

    [DataMember]
    public Client.Chart ChartConfiguration { get; set; }
}
