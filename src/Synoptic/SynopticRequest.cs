using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Synoptic;

/// <summary>
///   Represents the options available for a data request.
/// </summary>
[DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
public sealed record SynopticRequest
{
    /// <summary>
    /// Model validation rejects a missing or null list; an empty array still passes.
    /// </summary>
    [Required]
    [DataMember(Name = "synoptics")]
    public string[] Synoptics { get; set; }
}
