using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

/// <summary>
/// Hierarchy node a synoptic is attached to
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public sealed record SynopticHierarchyRequest
{
    /// <summary>
    /// Id of the hierarchy node
    /// </summary>
    [DataMember(Name = "id")]
    public Guid Id { get; init; }

    /// <summary>
    /// Name of the hierarchy node
    /// </summary>
    [DataMember(Name = "name")]
    public string Name { get; init; }

    /// <summary>
    /// Full name (path) of the hierarchy node
    /// </summary>
    [DataMember(Name = "fullName")]
    public string FullName { get; init; }
}
