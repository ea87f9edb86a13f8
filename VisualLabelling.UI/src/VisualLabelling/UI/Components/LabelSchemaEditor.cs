/*
 * Edits a label's keypoint skeleton as three text fields and writes it back to the label as JSON.
 * OnParametersSet fills the fields from the stored schema whenever parameters arrive. Save parses
 * and checks the fields into a KeypointSchema. Save and Remove both change the Label object in
 * place, then raise OnSave with it and then OnClose. A parsing error stops the save and shows a
 * message instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Models;

namespace VisualLabelling.UI.Components;

/// <summary>
/// Edits the keypoint schema of a label. A label with a schema annotates a
/// whole skeleton — every keypoint at once — instead of a single point, so
/// this is where a user describes an animal, a shelf, a person.
///
/// The schema is edited as plain text (one keypoint per line, edges as index
/// pairs) rather than with a fancy graph: it is small and it never gets in the way.
/// </summary>
public class LabelSchemaEditor : ComponentBase
{
    [Parameter, EditorRequired] public Label Label { get; set; } = null!;
    [Parameter] public EventCallback<Label> OnSave { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    string _names = "";   //  one keypoint name per line
    string _edges = "";   //  one edge per line, "a b"
    string _flip = "";     //  optional, comma separated
    string? _error;
    /// <summary>
    /// Compared in OnParametersSet to tell a re-render for the same label from a switch to another
    /// label. It is null before the first call, so the first label always counts as new.
    /// </summary>
    int? _labelId;         //  the label the fields were filled for

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vl-schema-editor");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vl-schema-grid");

        builder.OpenElement(4, "label");
        builder.AddMarkupContent(5, " Keypoint names (one per line, in placement order) ");
        builder.OpenElement(6, "textarea");
        builder.AddAttribute(7, "rows", "6");
        builder.AddAttribute(8, "placeholder", "nose\nleft_eye\nright_eye");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_names, culture: null));
        // This updates on change, which for a textarea fires when it loses focus, not on each
        // keystroke.
        builder.AddAttribute(10, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _names = value ?? "", _names, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(11, " ");

        builder.OpenElement(12, "label");
        builder.AddMarkupContent(13, " Skeleton edges (one per line: two indices, e.g. ");
        builder.AddMarkupContent(14, "<code>0 1</code>) ");
        builder.OpenElement(15, "textarea");
        builder.AddAttribute(16, "rows", "6");
        builder.AddAttribute(17, "placeholder", "0 1\n0 2");
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_edges, culture: null));
        builder.AddAttribute(19, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _edges = value ?? "", _edges, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(20, " ");

        builder.OpenElement(21, "label");
        builder.AddMarkupContent(22, " Flip indices (optional, comma-separated — for horizontal-flip augmentation, e.g. ");
        builder.AddMarkupContent(23, "<code>0, 2, 1</code>) ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "placeholder", "0, 2, 1");
        builder.AddAttribute(26, "value", BindConverter.FormatValue(_flip, culture: null));
        builder.AddAttribute(27, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _flip = value ?? "", _flip, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "vl-error");
            builder.AddContent(30, _error);
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "vl-schema-actions");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "vl-primary");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(36, "Save schema");
        builder.CloseElement();

        // Remove is offered only when the label already stores a schema.
        if (Label.KeypointSchemaJson is not null)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "vl-danger-btn");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
            builder.AddContent(40, "Remove schema");
            builder.CloseElement();
        }

        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(43, "Close");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A label without a schema keeps what was typed for it; another label's fields start
        // empty.
        var schema = KeypointSchema.FromJson(Label.KeypointSchemaJson);
        // For example, switching from schema-less label A to schema-less label B clears A's draft,
        // while a re-render for A alone keeps the draft.
        bool otherLabel = _labelId != Label.Id;
        _labelId = Label.Id;
        if (schema is null)
        {
            if (otherLabel) _names = _edges = _flip = "";
            return;
        }

        // A stored schema replaces the fields whether or not the label changed. Edges print as "a
        // b" lines, the same form Save parses back.
        _names = string.Join('\n', schema.Keypoints);
        _edges = string.Join('\n', schema.Edges.Select(e => $"{e[0]} {e[1]}"));
        _flip = schema.FlipIdx is null ? "" : string.Join(", ", schema.FlipIdx);
    }

    async Task Save()
    {
        _error = null;

        // Lines are trimmed, which also removes a trailing carriage return, and blank lines are
        // dropped. The remaining order gives each keypoint its index.
        var names = _names.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (names.Count == 0) { _error = "At least one keypoint name is required."; return; }

        var edges = new List<int[]>();
        foreach (var line in _edges.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An edge may separate its two indices with spaces, commas or hyphens. For example,
            // with three names "0-1" and "1, 2" pass, while "0 3" fails because 3 is not below 3,
            // and "0 1 2" fails for having three parts. The first bad line stops the save.
            var parts = line.Split([' ', ',', '-'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2
                || !int.TryParse(parts[0], out var a)
                || !int.TryParse(parts[1], out var b)
                || a < 0 || b < 0 || a >= names.Count || b >= names.Count)
            {
                _error = $"Invalid edge '{line}' — expected two indices below {names.Count}.";
                return;
            }
            edges.Add([a, b]);
        }

        List<int>? flip = null;
        // Empty or whitespace-only input means no flip list, and the schema stores null.
        if (!string.IsNullOrWhiteSpace(_flip))
        {
            flip = new List<int>();
            foreach (var part in _flip.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!int.TryParse(part, out var i) || i < 0 || i >= names.Count)
                {
                    _error = $"Invalid flip index '{part}'.";
                    return;
                }
                flip.Add(i);
            }
            // For example, with three names "0, 2, 1" is accepted, but "0, 2" is rejected for
            // listing only two.
            if (flip.Count != names.Count)
            {
                _error = $"Flip indices must list all {names.Count} keypoints.";
                return;
            }
        }

        var schema = new KeypointSchema { Keypoints = names, Edges = edges, FlipIdx = flip };
        // The Label parameter is changed in place, so the caller's object holds the new JSON even
        // before OnSave runs.
        Label.KeypointSchemaJson = schema.ToJson();

        // OnSave is awaited before OnClose, so the handler sees the updated label before the
        // editor closes.
        await OnSave.InvokeAsync(Label);
        await OnClose.InvokeAsync();
    }

    async Task Remove()
    {
        // Setting the JSON to null hides the Remove button and makes OnParametersSet treat the
        // label as having no schema.
        Label.KeypointSchemaJson = null;
        await OnSave.InvokeAsync(Label);
        await OnClose.InvokeAsync();
    }
}
