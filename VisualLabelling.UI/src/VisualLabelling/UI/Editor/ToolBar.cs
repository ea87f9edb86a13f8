/*
 * Draws the annotation editor's toolbar entirely from the cascaded EditorState: drawing-tool
 * buttons, the label palette, undo and redo, and a fit-to-view button with a zoom readout. Every
 * click forwards to an EditorState method, and the component keeps no state of its own. Which
 * buttons are highlighted or disabled, and their tooltips, are read from State again on every
 * render. The component subscribes to State.Changed when initialized and unsubscribes in Dispose,
 * and each change triggers a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Models;

namespace VisualLabelling.UI.Editor;

/// <summary>
/// Drawing tools, the label palette, and undo/redo for the annotation editor.
/// </summary>
public class ToolBar : ComponentBase, IDisposable
{
    /// <summary>
    /// Must be supplied by an ancestor's cascading value; OnInitialized dereferences it straight
    /// away, so rendering without one throws.
    /// </summary>
    [CascadingParameter]
    public EditorState State { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals, and the palette loop repeats 35 to 42 for every label,
    /// which is what Blazor's diffing expects; keep them constant rather than computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vl-toolbar");

        // Drawing tools
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vl-tool-group");

        // Select has no availability check, so it can always be chosen.
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", ToolClass(EditorTool.Select));
        builder.AddAttribute(6, "title", "Select / move / resize (Esc)");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetTool(EditorTool.Select)));
        builder.AddMarkupContent(8, "⬚ Select");
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        // A null reason means the tool may be used; a non-null reason both disables the button and
        // replaces its tooltip.
        string? boxReason = Unavailable(EditorTool.Box);
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", ToolClass(EditorTool.Box));
        builder.AddAttribute(12, "disabled", boxReason != null);
        builder.AddAttribute(13, "title", boxReason ?? "Draw bounding box");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetTool(EditorTool.Box)));
        builder.AddMarkupContent(15, "▭ Box");
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");

        string? polygonReason = Unavailable(EditorTool.Polygon);
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", ToolClass(EditorTool.Polygon));
        builder.AddAttribute(19, "disabled", polygonReason != null);
        builder.AddAttribute(20, "title", polygonReason ?? "Draw polygon");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetTool(EditorTool.Polygon)));
        builder.AddMarkupContent(22, "⬠ Polygon");
        builder.CloseElement();
        builder.AddMarkupContent(23, " ");

        string? keypointsReason = Unavailable(EditorTool.Keypoints);
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", ToolClass(EditorTool.Keypoints));
        builder.AddAttribute(26, "disabled", keypointsReason != null);
        builder.AddAttribute(27, "title", keypointsReason ?? "Place keypoints");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetTool(EditorTool.Keypoints)));
        builder.AddMarkupContent(29, "✳ Points");
        builder.CloseElement();

        builder.CloseElement(); // drawing tools
        builder.AddMarkupContent(30, " ");

        // Label palette
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "vl-palette");
        builder.AddMarkupContent(33, "<div class=\"vl-palette-title\">Labels</div>");

        // With no labels, the loop below renders nothing, and this warning is the only palette
        // content.
        if (State.Labels.Count == 0)
        {
            builder.AddMarkupContent(34,
                "<p class=\"vl-palette-empty vl-palette-empty-warn\">" +
                "No labels yet. Shapes have to belong to one, so drawing is switched off until " +
                "you add a label on the project page.</p>");
        }

        foreach (Label label in State.Labels)
        {
            // Matches by Id rather than by reference, and a null SelectedLabel selects nothing.
            bool selected = State.SelectedLabel?.Id == label.Id;

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "vl-palette-item " + (selected ? "vl-selected" : null));
            // The foreach variable is fresh on each iteration, so each button's lambda selects its
            // own label.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetSelectedLabel(label)));
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "vl-swatch");
            builder.AddAttribute(40, "style", "background:" + label.ColorHex);
            builder.CloseElement();
            builder.AddMarkupContent(41, " ");
            builder.AddContent(42, label.Name);
            builder.CloseElement();
        }

        builder.CloseElement(); // palette
        builder.AddMarkupContent(43, " ");

        // Undo / redo
        string? undo = State.UndoDescription;
        string? redo = State.RedoDescription;

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "vl-tool-group");

        builder.OpenElement(46, "button");
        // The description is lowercased into the tooltip, so "Move box" becomes "Undo move box
        // (Ctrl+Z)".
        builder.AddAttribute(47, "title", undo != null ? $"Undo {undo.ToLowerInvariant()} (Ctrl+Z)" : "Nothing to undo");
        // Enablement comes from CanUndo, not from whether a description exists.
        builder.AddAttribute(48, "disabled", !State.CanUndo);
        // The method group becomes the callback, and Blazor awaits the returned task before
        // re-rendering.
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.UndoAsync));
        builder.AddMarkupContent(50, "↶ Undo");
        builder.CloseElement();
        builder.AddMarkupContent(51, " ");

        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "title", redo != null ? $"Redo {redo.ToLowerInvariant()} (Ctrl+Shift+Z)" : "Nothing to redo");
        builder.AddAttribute(54, "disabled", !State.CanRedo);
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.RedoAsync));
        builder.AddMarkupContent(56, "↷ Redo");
        builder.CloseElement();

        builder.CloseElement(); // undo / redo
        builder.AddMarkupContent(57, " ");

        // View
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "vl-tool-group");

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "title", "Scale the frame to fill the editor");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.FitToViewAsync));
        builder.AddContent(63, "Fit");
        builder.CloseElement();
        builder.AddMarkupContent(64, " ");

        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "vl-dim");
        // Zoom is a scale factor, so 1.25 shows as "125%". The "0" format rounds to whole percent
        // using the current culture.
        builder.AddContent(67, (State.Zoom * 100.0).ToString("0"));
        builder.AddContent(68, "%");
        builder.CloseElement();

        builder.CloseElement(); // view
        builder.CloseElement(); // toolbar
    }

    /// <summary>
    /// Subscribed here rather than in the constructor because State is only assigned once
    /// parameters are set.
    /// </summary>
    protected override void OnInitialized() => State.Changed += OnStateChanged;

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, in case Changed fires from
    /// another thread; the returned task is discarded.
    /// </summary>
    private void OnStateChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only the active tool gets "vl-selected"; the others get an empty class.
    /// </summary>
    private string ToolClass(EditorTool tool) => State.Tool == tool ? "vl-selected" : "";

    private string? Unavailable(EditorTool tool) => State.ToolUnavailableReason(tool);

    /// <summary>
    /// Unhooks the handler so the shared State neither keeps this disposed component alive nor asks
    /// it to re-render.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;
}
