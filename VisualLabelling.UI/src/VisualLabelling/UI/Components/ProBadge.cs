/*
 * Renders a span reading PRO whose class adds a small-size variant when Small is set, with a
 * tooltip that falls back to a fixed text when no Title is given.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VisualLabelling.UI.Components;

/// <summary>A small "PRO" badge marking a feature that needs an AnnotateIX Pro licence.</summary>
public class ProBadge : ComponentBase
{
    [Parameter] public bool Small { get; set; }
    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "vl-pro-badge " + (Small ? "vl-pro-badge-sm" : null));
        builder.AddAttribute(2, "title", Title ?? "Requires AnnotateIX Pro");
        builder.AddContent(3, "PRO");
        builder.CloseElement();
    }
}
