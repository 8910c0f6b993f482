/*
 * Records for flux diagrams as exchanged with clients: a view item carrying hierarchy parents,
 * view and manage flags and a diagram, where a diagram is content text plus an optional positioned
 * background, and request bodies for updating a diagram's content or its admin view by id. All
 * properties are init-only, and every reference-typed one is nullable.
 */
#nullable enable

using System;

using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.WebApi.FluxDiagram
{
    public record ClientBackground
    {
        public int Left { get; init; }
        public int Top { get; init; }
        /// <summary>
        /// Width and Height are unsigned, so a size can't be negative, while Left and Top are
        /// signed and may be.
        /// </summary>
        public uint Width { get; init; }
        public uint Height { get; init; }
        public ClientDocument? Document { get; init; }    
    }   

    public sealed record ClientDiagram
    {
        public string? Content { get; init; }
        public ClientBackground? Background { get; init; }
    }

    public record FluxDiagramViewItem
    {
        public Guid Id { get; init; }
        public string? Name { get; init; }
        public string? Description { get; init; }
        public HierarchyParent[]? Parents { get; init; }

        public ClientDiagram? Diagram { get; init; }
        public bool CanView { get; init; }
        public bool CanManage { get; init; }
    }

    public sealed record UpdateFluxDiagramContentRequest
    {
        public Guid FluxDiagramToUpdateId { get; init; }

        public ClientDiagram? Diagram { get; init; }
    }

    public sealed record UpdateFluxDiagramViewAdminRequest
    {
        public FluxDiagramAdminViewItem? FluxDiagram { get; init; }
        public Guid FluxDiagramToUpdateId { get; init; }
    }
}
