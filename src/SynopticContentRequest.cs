using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi;

/// <summary>
/// Synoptic Request
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public sealed record SynopticContentRequest
{
    /// <summary>
    /// Name of Synoptic
    /// </summary>
    [DataMember(Name = "name")]
    public string Name { get; init; }

    /// <summary>
    /// Description of Synoptic
    /// </summary>
    [DataMember(Name = "description", EmitDefaultValue = false)]
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Hierarchies associated to Synoptic
    /// </summary>
    [DataMember(Name = "hierarchies")]
    public List<SynopticHierarchyRequest> Hierarchies { get; init; }

    /// <summary>
    /// Is request valid
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name);
}
