/*
 * Init-only record holding an id, name, description and parent entries, with a name-based validity
 * check.
 */
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.WebApi;

public record FluxDiagramAdminViewItem
{
    public Guid Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }

    public HierarchyParent[] Parents { get; init; }

    /// <summary>
    /// Null, empty or whitespace-only names are invalid; no other property affects this check.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name);
}
