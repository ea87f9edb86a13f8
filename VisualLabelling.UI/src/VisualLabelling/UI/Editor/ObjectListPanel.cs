/*
 * Renders the editor's object list as a hand-built Blazor render tree: a count header, one row per
 * track showing its state at the current frame, a bulk-action bar when several tracks are
 * selected, and an action and attribute panel for the primary selected track. The component shares
 * the cascading EditorState with the rest of the editor, subscribing to its Changed event on
 * initialization and unsubscribing in Dispose, so any state change re-renders the list. Attribute
 * definitions are loaded once and filtered per track by label. Every edit goes through
 * State.Annotations or State's own selection methods. Keyframe, hide, bring-back, attribute and
 * end-object controls are disabled when State.CanAnnotateCurrentFrame is false, while the row
 * delete, bulk actions and Un-end buttons carry no such check.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;
using VisualLabelling.UI.Components;

namespace VisualLabelling.UI.Editor;

/// <summary>The track list: which objects exist, which is selected, and (shift-click) several of them at once.</summary>
public class ObjectListPanel : ComponentBase, IDisposable
{
    // Boolean attribute values are stored as strings.
    private const string BoolTrue = "true";

    /// <summary>
    /// Must be supplied by an ancestor cascading value before initialization, because OnInitialized
    /// subscribes to it straight away and every render reads from it.
    /// </summary>
    [CascadingParameter] public EditorState State { get; set; } = default!;
    [Inject] private IAttributeService AttributeDefinitions { get; set; } = default!;

    /// <summary>
    /// Starts empty, so a render that happens before the definitions arrive simply shows no
    /// attribute editors; the list is replaced wholesale once the load completes.
    /// </summary>
    private List<AttributeDefinition> _attributes = new();

    /// <summary>
    /// Subscribes synchronously so no change raised after this point is missed; Dispose removes the
    /// same handler.
    /// </summary>
    protected override void OnInitialized() => State.Changed += OnStateChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's synchronization context, which matters
    /// when Changed is raised outside a render or UI event; the returned task is not awaited.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Blazor renders again after this task completes, which is when the attribute editors first
    /// appear.
    /// </summary>
    protected override async Task OnInitializedAsync() => _attributes = await AttributeDefinitions.GetDefinitionsAsync();

    /// <summary>
    /// A definition with a null LabelId applies to every track, any other only to tracks of that
    /// label; for example definitions with LabelId null, 3 and 5 give a label-3 track the first
    /// two. A new list is built on each call.
    /// </summary>
    private List<AttributeDefinition> AttributesFor(TrackedObject track) =>
        _attributes.Where(a => a.LabelId is null || a.LabelId == track.LabelId).ToList();

    /// <summary>
    /// When the current frame cannot be annotated this returns a completed task and nothing is
    /// stored; the inputs are also rendered disabled in that case, so this is a second guard.
    /// </summary>
    private Task SetAttribute(TrackedObject track, AttributeDefinition definition, string? value) =>
        State.CanAnnotateCurrentFrame ? State.Annotations.SetAttributeAsync(track, definition.Id, value) : Task.CompletedTask;

    /// <summary>
    /// Each literal sequence number marks a fixed position in the tree for Blazor's diffing;
    /// numbers inside loops repeat per iteration by design, and any new element needs its own
    /// constant rather than a computed one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vl-objects");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vl-palette-title");
        builder.AddContent(4, "Objects (");
        builder.AddContent(5, State.Annotations.Tracks.Count);
        builder.AddContent(6, ")");
        builder.CloseElement();
        foreach (var track in State.Annotations.Tracks)
        {
            // The status is derived in order: no effective shape gives a dash, a keyframe on this
            // frame gives "keyframe", a frame past the last list entry gives "held", anything else
            // "interpolated". With keyframes at 10 and 40, frame 40 shows keyframe, 25
            // interpolated and 55 held.
            var effectiveHere = InterpolationEngine.GetEffective(track, State.CurrentFrame);
            string status;
            if (effectiveHere is null)
                status = "—";
            else
            {
                // The Count check keeps the index-from-end access off an empty keyframe list.
                if (effectiveHere.IsKeyframe)
                    status = "keyframe";
                else if (track.Keyframes.Count > 0 &&
                         State.CurrentFrame > track.Keyframes[^1].FrameIndex)
                    status = "held";
                else
                    status = "interpolated";
            }

            builder.OpenElement(7, "div");
            // A null branch concatenates as an empty string, so an unselected row gets just
            // vl-object-row with trailing spaces, and the primary selected track gets both
            // vl-selected and vl-primary.
            builder.AddAttribute(8, "class", "vl-object-row " +
                (State.IsSelected(track.Id) ? "vl-selected" : null) + " " +
                (State.SelectedTrackId == track.Id ? "vl-primary" : null));
            builder.AddAttribute(9, "title", "Shift-click to select more than one");
            // The foreach variable is fresh on each iteration, so each row's handler acts on its
            // own track.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => SelectAndJump(track, e.ShiftKey)));
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "vl-swatch");
            builder.AddAttribute(13, "style", "background:" + track.Label.ColorHex);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n            ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "vl-object-name");
            builder.AddContent(17, track.Label.Name);
            builder.AddContent(18, " #");
            builder.AddContent(19, track.TrackNumber);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            ");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "vl-dim vl-object-status");
            builder.AddContent(23, status);
            builder.AddMarkupContent(24, " · ");
            builder.AddContent(25, track.Keyframes.Count);
            builder.AddContent(26, " kf");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n            ");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "vl-danger-btn vl-object-delete");
            builder.AddAttribute(30, "title", "Delete object (all keyframes)");
            // Deletes the whole track with all its keyframes, with no confirmation and no
            // annotation-window check.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.DeleteTrackAsync(track)));
            // Stops the click from bubbling to the row's onclick, which would otherwise select and
            // possibly seek to the track being deleted.
            builder.AddEventStopPropagationAttribute(32, "onclick", true);
            builder.AddMarkupContent(33, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The bulk bar appears only for two or more selected tracks; a single selection is handled
        // by the panel further down.
        if (State.SelectionCount > 1)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "vl-object-actions vl-bulk-actions");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "vl-dim");
            builder.AddContent(38, State.SelectionCount);
            builder.AddContent(39, " objects selected");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n            ");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "vl-danger-btn");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DeleteSelectedAsync));
            builder.AddContent(44, "Delete all ");
            builder.AddContent(45, State.SelectionCount);
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n            ");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "title", "Copy them as new objects on this frame (Ctrl+D)");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DuplicateSelectionAsync));
            builder.AddContent(50, "Duplicate");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n            ");
            builder.OpenElement(52, "select");
            // The select has no bound value, so it keeps showing whatever the browser last chose;
            // RelabelSelected turns the chosen option's value back into a label.
            builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, RelabelSelected));
            builder.OpenElement(54, "option");
            // The placeholder's empty value fails int.TryParse in RelabelSelected, so choosing it
            // does nothing.
            builder.AddAttribute(55, "value");
            builder.AddMarkupContent(56, "Change label…");
            builder.CloseElement();
            foreach (var label in State.Labels)
            {
                builder.OpenElement(57, "option");
                // The label id is written as text here and parsed back in RelabelSelected.
                builder.AddAttribute(58, "value", label.Id);
                builder.AddContent(59, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The panel renders only when a primary selection exists and its id still resolves to a
        // track; if the lookup yields null nothing is drawn.
        if (State.SelectedTrackId is int)
        {
            var selected = SelectedTrack();
            if (selected is not null)
            {
                // Read once per render; every control in the panel uses this value for its
                // disabled state.
                bool free = State.CanAnnotateCurrentFrame;
                // On a keyframe the panel offers deletion; otherwise it offers pinning the current
                // effective shape, and only when there is one.
                bool atKeyframe = selected.Keyframes.Any(k => k.FrameIndex == State.CurrentFrame);
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "vl-object-actions");
                if (!free)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "vl-locked-note");
                    builder.OpenComponent<ProBadge>(64);
                    builder.AddComponentParameter(65, "Small", true);
                    builder.CloseComponent();
                    builder.AddMarkupContent(66, "\r\n                    ");
                    builder.AddMarkupContent(67, "<span>Past the free tier's annotation window.</span>");
                    builder.CloseElement();
                }

                if (atKeyframe)
                {
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "disabled", !free);
                    // State.CurrentFrame is read when the button is clicked, not when the row was
                    // rendered.
                    builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.DeleteKeyframeAsync(selected, State.CurrentFrame)));
                    builder.AddMarkupContent(71, "\r\n                    Delete keyframe ");
                    builder.AddContent(72, State.CurrentFrame);
                    builder.CloseElement();
                }
                else
                {
                    var effectiveHere = InterpolationEngine.GetEffective(selected, State.CurrentFrame);
                    if (effectiveHere is not null)
                    {
                        builder.OpenElement(73, "button");
                        builder.AddAttribute(74, "title", "Pin the interpolated shape as a keyframe (K)");
                        builder.AddAttribute(75, "disabled", !free);
                        // The geometry is the one computed during this render; because Changed
                        // triggers a re-render, it normally matches the frame on screen.
                        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.UpsertKeyframeAsync(selected, State.CurrentFrame, effectiveHere.Geometry)));
                        builder.AddMarkupContent(77, "\r\n                    Add keyframe here\r\n                ");
                        builder.CloseElement();
                    }
                }

                var keyframeHere = selected.Keyframes.FirstOrDefault(k => k.FrameIndex == State.CurrentFrame);
                bool outOfShotHere = keyframeHere?.IsOutside == true;
                // True when the track has no shape here, yet the frame lies after its first
                // keyframe and not past EndFrame. With a first keyframe at 10, an outside keyframe
                // at 30 and EndFrame 50, frame 35 is true, while frames 5 and 60 are false.
                bool atWhereItWasHidden = InterpolationEngine.GetEffective(selected, State.CurrentFrame) is null
                                          && selected.Keyframes.Count > 0
                                          && State.CurrentFrame > selected.Keyframes[0].FrameIndex
                                          && (selected.EndFrame is null || State.CurrentFrame <= selected.EndFrame);
                // Either condition offers bringing the object back; otherwise the same slot offers
                // hiding it from this frame on, so exactly one of the two buttons is shown.
                if (outOfShotHere || atWhereItWasHidden)
                {
                    builder.OpenElement(78, "button");
                    builder.AddAttribute(79, "title", "The object is out of shot here — bring it back from this frame on");
                    builder.AddAttribute(80, "disabled", !free);
                    builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetOutsideAsync(selected, State.CurrentFrame, false)));
                    builder.AddMarkupContent(82, "\r\n                    Bring back from here\r\n                ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(83, "button");
                    builder.AddAttribute(84, "title", "The object leaves shot here and comes back at a later keyframe — keeps one identity instead of splitting the track");
                    builder.AddAttribute(85, "disabled", !free);
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetOutsideAsync(selected, State.CurrentFrame, true)));
                    builder.AddMarkupContent(87, "\r\n                    Hide from here\r\n                ");
                    builder.CloseElement();
                }

                var attributes = AttributesFor(selected);
                if (attributes.Count > 0)
                {
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "vl-attr-values");
                    foreach (var definition in attributes)
                    {
                        // The stored value is a string or null; for booleans only the exact text
                        // in BoolTrue counts as checked.
                        string? current = AnnotationSession.GetAttribute(selected, definition.Id);
                        builder.OpenElement(90, "label");
                        builder.AddAttribute(91, "class", "vl-attr-row");
                        builder.OpenElement(92, "span");
                        builder.AddAttribute(93, "class", "vl-attr-name");
                        builder.AddContent(94, definition.Name);
                        builder.CloseElement();
                        switch (definition.ValueType)
                        {
                            case AttributeValueType.Bool:
                                builder.OpenElement(95, "input");
                                builder.AddAttribute(96, "type", "checkbox");
                                builder.AddAttribute(97, "checked", current == BoolTrue);
                                builder.AddAttribute(98, "disabled", !free);
                                // A checkbox change delivers a bool; unticking stores null,
                                // clearing the attribute rather than storing a false string.
                                builder.AddAttribute(99, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, e.Value is true ? BoolTrue : null)));
                                builder.CloseElement();
                                break;
                            case AttributeValueType.Enum:
                                builder.OpenElement(100, "select");
                                // An unset value maps to the empty string, selecting the dash
                                // placeholder; choosing the placeholder sends an empty string, not
                                // null.
                                builder.AddAttribute(101, "value", current ?? "");
                                builder.AddAttribute(102, "disabled", !free);
                                builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                builder.OpenElement(104, "option");
                                builder.AddAttribute(105, "value");
                                builder.AddMarkupContent(106, "—");
                                builder.CloseElement();
                                foreach (var option in definition.Options())
                                {
                                    builder.OpenElement(107, "option");
                                    builder.AddAttribute(108, "value", option);
                                    builder.AddContent(109, option);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                break;
                            case AttributeValueType.Number:
                                builder.OpenElement(110, "input");
                                builder.AddAttribute(111, "type", "number");
                                // A step of any allows decimals; the value is stored as the text
                                // the browser sends.
                                builder.AddAttribute(112, "step", "any");
                                builder.AddAttribute(113, "value", current);
                                builder.AddAttribute(114, "disabled", !free);
                                builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                builder.CloseElement();
                                break;
                            // Every other value type falls back to a plain text input.
                            default:
                                builder.OpenElement(116, "input");
                                builder.AddAttribute(117, "value", current);
                                builder.AddAttribute(118, "disabled", !free);
                                builder.AddAttribute(119, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                builder.CloseElement();
                                break;
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Un-end is offered whenever an end frame is set, at any current frame, and it is
                // not disabled outside the annotation window.
                if (selected.EndFrame is int lifeEnd)
                {
                    builder.OpenElement(120, "button");
                    builder.AddAttribute(121, "title", "The object is currently hidden after frame " + lifeEnd + " — make it visible to the end of the video again");
                    builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetTrackEndAsync(selected, null)));
                    builder.AddMarkupContent(123, "\r\n                    Un-end (ends @ ");
                    builder.AddContent(124, lifeEnd);
                    builder.AddMarkupContent(125, ")\r\n                ");
                    builder.CloseElement();
                }
                else if (selected.Keyframes.Count > 0 && State.CurrentFrame >= selected.Keyframes[0].FrameIndex)
                {
                    builder.OpenElement(126, "button");
                    builder.AddAttribute(127, "title", "The object leaves the scene: this is the last frame it appears on");
                    builder.AddAttribute(128, "disabled", !free);
                    // The current frame becomes the last frame the object appears on (inclusive),
                    // which matches the <= check in atWhereItWasHidden above.
                    builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetTrackEndAsync(selected, State.CurrentFrame)));
                    builder.AddMarkupContent(130, "\r\n                    End object at this frame\r\n                ");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Yields null when nothing is selected, as well as when the id cannot be resolved.
    /// </summary>
    private TrackedObject? SelectedTrack() =>
        State.SelectedTrackId is { } id ? State.Annotations.FindTrack(id) : null;

    /// <summary>
    /// Shift-click only toggles membership and never seeks. A plain click makes the track primary
    /// and, when it has no shape on the current frame, seeks to its first keyframe; with keyframes
    /// starting at 120 and the current frame 30, the editor jumps to 120. A track hidden after its
    /// end also jumps back to its first keyframe.
    /// </summary>
    private async Task SelectAndJump(TrackedObject track, bool additive)
    {
        if (additive)
        {
            State.ToggleTrackInSelection(track.Id);
            return;
        }

        State.SelectTrack(track.Id);
        // Bring the object on screen so there is something to work with, even if the
        // selection came from the list rather than the canvas.
        if (InterpolationEngine.GetEffective(track, State.CurrentFrame) is null && track.Keyframes.Count > 0)
            await State.SeekToFrameAsync(track.Keyframes[0].FrameIndex);
    }

    /// <summary>
    /// Anything that is not an integer is ignored, as is an id that matches no label in
    /// State.Labels.
    /// </summary>
    private async Task RelabelSelected(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out int labelId)) return;
        var label = State.Labels.FirstOrDefault(l => l.Id == labelId);
        if (label is not null) await State.RelabelSelectedAsync(label);
    }

    /// <summary>
    /// Without this the shared State would keep calling back into a disposed component and keep it
    /// reachable.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;
}
