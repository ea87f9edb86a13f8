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

    [CascadingParameter] public EditorState State { get; set; } = default!;
    [Inject] private IAttributeService AttributeDefinitions { get; set; } = default!;

    private List<AttributeDefinition> _attributes = new();

    /// <summary>
    /// Subscribes once for the component's lifetime. Dispose removes the same handler, so a removed
    /// panel no longer re-renders on state changes.
    /// </summary>
    protected override void OnInitialized() => State.Changed += OnStateChanged;

    /// <summary>
    /// Changed can be raised outside the renderer's sync context, for example after an awaited
    /// service call. InvokeAsync moves the re-render onto it.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Until this load completes, _attributes is the empty list, so the first render shows no
    /// attribute rows for the selected object.
    /// </summary>
    protected override async Task OnInitializedAsync() => _attributes = await AttributeDefinitions.GetDefinitionsAsync();

    /// <summary>
    /// A definition with no LabelId applies to every label. Otherwise it shows only for tracks
    /// carrying that label.
    /// </summary>
    private List<AttributeDefinition> AttributesFor(TrackedObject track) =>
        _attributes.Where(a => a.LabelId is null || a.LabelId == track.LabelId).ToList();

    /// <summary>
    /// On a locked frame the edit is silently dropped, not rejected. The inputs are also disabled,
    /// so this is a second gate for events that still arrive.
    /// </summary>
    private Task SetAttribute(TrackedObject track, AttributeDefinition definition, string? value) =>
        State.CanAnnotateCurrentFrame ? State.Annotations.SetAttributeAsync(track, definition.Id, value) : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Each sequence number is fixed to its place in this method and must stay unique and in
        // order. The diff matches elements by these numbers, so renumbering or reusing one makes
        // the renderer rebuild or mismatch DOM nodes.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vl-objects");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "vl-palette-title");
        __builder.AddContent(4, "Objects (");
        __builder.AddContent(5, State.Annotations.Tracks.Count);
        __builder.AddContent(6, ")");
        __builder.CloseElement();
        foreach (var track in State.Annotations.Tracks)
        {
            // A null effective shape means the object is not on screen at this frame, for example
            // before its first keyframe, after its end, or while hidden.
            var effectiveHere = InterpolationEngine.GetEffective(track, State.CurrentFrame);
            string status;
            if (effectiveHere is null)
                status = "—";
            else
            {
                // There is a shape but no keyframe here. Past the last keyframe the last shape is
                // carried forward ("held"). Anywhere else it lies between keyframes
                // ("interpolated").
                if (effectiveHere.IsKeyframe)
                    status = "keyframe";
                else if (track.Keyframes.Count > 0 &&
                         State.CurrentFrame > track.Keyframes[^1].FrameIndex)
                    status = "held";
                else
                    status = "interpolated";
            }

            __builder.OpenElement(7, "div");
            // A null in string concatenation becomes empty text. An unselected row therefore gets
            // trailing spaces in its class list, which the browser ignores.
            __builder.AddAttribute(8, "class", "vl-object-row " +
                (State.IsSelected(track.Id) ? "vl-selected" : null) + " " +
                (State.SelectedTrackId == track.Id ? "vl-primary" : null));
            __builder.AddAttribute(9, "title", "Shift-click to select more than one");
            // Only the shift state is passed on. A plain click replaces the selection and a
            // shift-click toggles this row.
            __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => SelectAndJump(track, e.ShiftKey)));
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "vl-swatch");
            __builder.AddAttribute(13, "style", "background:" + track.Label.ColorHex);
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n            ");
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "vl-object-name");
            __builder.AddContent(17, track.Label.Name);
            __builder.AddContent(18, " #");
            __builder.AddContent(19, track.TrackNumber);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n            ");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "vl-dim vl-object-status");
            __builder.AddContent(23, status);
            __builder.AddMarkupContent(24, " · ");
            __builder.AddContent(25, track.Keyframes.Count);
            __builder.AddContent(26, " kf");
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\r\n            ");
            __builder.OpenElement(28, "button");
            __builder.AddAttribute(29, "class", "vl-danger-btn vl-object-delete");
            __builder.AddAttribute(30, "title", "Delete object (all keyframes)");
            __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.DeleteTrackAsync(track)));
            // Without stopping propagation the click would also reach the row's handler and select
            // the track it is deleting.
            __builder.AddEventStopPropagationAttribute(32, "onclick", true);
            __builder.AddMarkupContent(33, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The bulk bar appears only for two or more selected objects. A single selection uses the
        // per-object actions below.
        if (State.SelectionCount > 1)
        {
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "vl-object-actions vl-bulk-actions");
            __builder.OpenElement(36, "span");
            __builder.AddAttribute(37, "class", "vl-dim");
            __builder.AddContent(38, State.SelectionCount);
            __builder.AddContent(39, " objects selected");
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n            ");
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "class", "vl-danger-btn");
            __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DeleteSelectedAsync));
            __builder.AddContent(44, "Delete all ");
            __builder.AddContent(45, State.SelectionCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\r\n            ");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "title", "Copy them as new objects on this frame (Ctrl+D)");
            __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DuplicateSelectionAsync));
            __builder.AddContent(50, "Duplicate");
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\r\n            ");
            __builder.OpenElement(52, "select");
            __builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, RelabelSelected));
            __builder.OpenElement(54, "option");
            // The placeholder's empty value fails int parsing in RelabelSelected, so picking it
            // does nothing.
            __builder.AddAttribute(55, "value");
            __builder.AddMarkupContent(56, "Change label…");
            __builder.CloseElement();
            foreach (var label in State.Labels)
            {
                __builder.OpenElement(57, "option");
                __builder.AddAttribute(58, "value", label.Id);
                __builder.AddContent(59, label.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // SelectedTrackId can still hold the id of a track that has since been deleted. FindTrack
        // then returns null and the detail section is skipped.
        if (State.SelectedTrackId is int)
        {
            var selected = SelectedTrack();
            if (selected is not null)
            {
                // Read once per render. Every editing control below uses this value, so they all
                // lock and unlock together when the frame changes.
                bool free = State.CanAnnotateCurrentFrame;
                bool atKeyframe = selected.Keyframes.Any(k => k.FrameIndex == State.CurrentFrame);
                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", "vl-object-actions");
                if (!free)
                {
                    __builder.OpenElement(62, "div");
                    __builder.AddAttribute(63, "class", "vl-locked-note");
                    __builder.OpenComponent<ProBadge>(64);
                    __builder.AddComponentParameter(65, "Small", true);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(66, "\r\n                    ");
                    __builder.AddMarkupContent(67, "<span>Past the free tier's annotation window.</span>");
                    __builder.CloseElement();
                }

                // A frame either already has a keyframe, which can then be deleted, or has an
                // effective shape that can be pinned. A frame with neither gets no keyframe
                // button.
                if (atKeyframe)
                {
                    __builder.OpenElement(68, "button");
                    __builder.AddAttribute(69, "disabled", !free);
                    __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.DeleteKeyframeAsync(selected, State.CurrentFrame)));
                    __builder.AddMarkupContent(71, "\r\n                    Delete keyframe ");
                    __builder.AddContent(72, State.CurrentFrame);
                    __builder.CloseElement();
                }
                else
                {
                    var effectiveHere = InterpolationEngine.GetEffective(selected, State.CurrentFrame);
                    if (effectiveHere is not null)
                    {
                        __builder.OpenElement(73, "button");
                        __builder.AddAttribute(74, "title", "Pin the interpolated shape as a keyframe (K)");
                        __builder.AddAttribute(75, "disabled", !free);
                        // The lambda captures the geometry computed at render time, so the pinned
                        // keyframe matches what the user saw.
                        __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.UpsertKeyframeAsync(selected, State.CurrentFrame, effectiveHere.Geometry)));
                        __builder.AddMarkupContent(77, "\r\n                    Add keyframe here\r\n                ");
                        __builder.CloseElement();
                    }
                }

                var keyframeHere = selected.Keyframes.FirstOrDefault(k => k.FrameIndex == State.CurrentFrame);
                // An out-of-shot keyframe on this exact frame means the object is hidden from here
                // on.
                bool outOfShotHere = keyframeHere?.IsOutside == true;
                // This covers frames after an earlier hide. The object has nothing to show, yet it
                // lies after its first keyframe and inside its end frame, so it is hidden rather
                // than not yet started or already ended. Example: keyframes at 10 (shown) and 20
                // (outside), no end frame, current frame 25. It qualifies, and bringing it back
                // writes a visible keyframe at 25.
                bool atWhereItWasHidden = InterpolationEngine.GetEffective(selected, State.CurrentFrame) is null
                                          && selected.Keyframes.Count > 0
                                          && State.CurrentFrame > selected.Keyframes[0].FrameIndex
                                          && (selected.EndFrame is null || State.CurrentFrame <= selected.EndFrame);
                // Either branch always renders exactly one of Bring back or Hide, so the user can
                // always toggle visibility at the current frame.
                if (outOfShotHere || atWhereItWasHidden)
                {
                    __builder.OpenElement(78, "button");
                    __builder.AddAttribute(79, "title", "The object is out of shot here — bring it back from this frame on");
                    __builder.AddAttribute(80, "disabled", !free);
                    __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetOutsideAsync(selected, State.CurrentFrame, false)));
                    __builder.AddMarkupContent(82, "\r\n                    Bring back from here\r\n                ");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(83, "button");
                    __builder.AddAttribute(84, "title", "The object leaves shot here and comes back at a later keyframe — keeps one identity instead of splitting the track");
                    __builder.AddAttribute(85, "disabled", !free);
                    __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetOutsideAsync(selected, State.CurrentFrame, true)));
                    __builder.AddMarkupContent(87, "\r\n                    Hide from here\r\n                ");
                    __builder.CloseElement();
                }

                var attributes = AttributesFor(selected);
                if (attributes.Count > 0)
                {
                    __builder.OpenElement(88, "div");
                    __builder.AddAttribute(89, "class", "vl-attr-values");
                    foreach (var definition in attributes)
                    {
                        // A null here means the attribute has not been set. Each input below maps
                        // null to its own empty state.
                        string? current = AnnotationSession.GetAttribute(selected, definition.Id);
                        __builder.OpenElement(90, "label");
                        __builder.AddAttribute(91, "class", "vl-attr-row");
                        __builder.OpenElement(92, "span");
                        __builder.AddAttribute(93, "class", "vl-attr-name");
                        __builder.AddContent(94, definition.Name);
                        __builder.CloseElement();
                        switch (definition.ValueType)
                        {
                            case AttributeValueType.Bool:
                                __builder.OpenElement(95, "input");
                                __builder.AddAttribute(96, "type", "checkbox");
                                // Any stored value other than exactly "true" shows as unchecked.
                                __builder.AddAttribute(97, "checked", current == BoolTrue);
                                __builder.AddAttribute(98, "disabled", !free);
                                // Unchecking stores null, not "false". An unset boolean and a
                                // cleared one are therefore stored the same way.
                                __builder.AddAttribute(99, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, e.Value is true ? BoolTrue : null)));
                                __builder.CloseElement();
                                break;
                            case AttributeValueType.Enum:
                                __builder.OpenElement(100, "select");
                                // Maps null to the empty value so the "—" option is selected when
                                // no value is stored.
                                __builder.AddAttribute(101, "value", current ?? "");
                                __builder.AddAttribute(102, "disabled", !free);
                                // Choosing "—" sends an empty string, not null, so a cleared
                                // select is stored as "".
                                __builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                __builder.OpenElement(104, "option");
                                __builder.AddAttribute(105, "value");
                                __builder.AddMarkupContent(106, "—");
                                __builder.CloseElement();
                                foreach (var option in definition.Options())
                                {
                                    __builder.OpenElement(107, "option");
                                    __builder.AddAttribute(108, "value", option);
                                    __builder.AddContent(109, option);
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                break;
                            case AttributeValueType.Number:
                                __builder.OpenElement(110, "input");
                                __builder.AddAttribute(111, "type", "number");
                                __builder.AddAttribute(112, "step", "any");
                                // The raw string goes to the browser. Numeric parsing and
                                // validation are left to the input and to the attribute service.
                                __builder.AddAttribute(113, "value", current);
                                __builder.AddAttribute(114, "disabled", !free);
                                __builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                __builder.CloseElement();
                                break;
                            default:
                                __builder.OpenElement(116, "input");
                                __builder.AddAttribute(117, "value", current);
                                __builder.AddAttribute(118, "disabled", !free);
                                __builder.AddAttribute(119, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetAttribute(selected, definition, (string?)e.Value)));
                                __builder.CloseElement();
                                break;
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }

                // While an end frame is set, only the Un-end action is offered. Ending is
                // available again once the end frame is cleared.
                if (selected.EndFrame is int lifeEnd)
                {
                    __builder.OpenElement(120, "button");
                    __builder.AddAttribute(121, "title", "The object is currently hidden after frame " + lifeEnd + " — make it visible to the end of the video again");
                    // Passing null removes the end frame, so the object stays visible through the
                    // end of the video.
                    __builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetTrackEndAsync(selected, null)));
                    __builder.AddMarkupContent(123, "\r\n                    Un-end (ends @ ");
                    __builder.AddContent(124, lifeEnd);
                    __builder.AddMarkupContent(125, ")\r\n                ");
                    __builder.CloseElement();
                }
                else if (selected.Keyframes.Count > 0 && State.CurrentFrame >= selected.Keyframes[0].FrameIndex)
                {
                    __builder.OpenElement(126, "button");
                    __builder.AddAttribute(127, "title", "The object leaves the scene: this is the last frame it appears on");
                    __builder.AddAttribute(128, "disabled", !free);
                    // The current frame becomes the last frame the object appears on (inclusive),
                    // which matches the <= check in atWhereItWasHidden above.
                    __builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.Annotations.SetTrackEndAsync(selected, State.CurrentFrame)));
                    __builder.AddMarkupContent(130, "\r\n                    End object at this frame\r\n                ");
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    private TrackedObject? SelectedTrack() =>
        State.SelectedTrackId is { } id ? State.Annotations.FindTrack(id) : null;

    private async Task SelectAndJump(TrackedObject track, bool additive)
    {
        // Shift-click only toggles membership and never seeks, so building a multi-selection keeps
        // the current frame.
        if (additive)
        {
            State.ToggleTrackInSelection(track.Id);
            return;
        }

        // The track is selected before any seek, so the re-render after the seek already shows it
        // as primary.
        State.SelectTrack(track.Id);
        // Bring the object on screen so there is something to work with, even if the
        // selection came from the list rather than the canvas.
        if (InterpolationEngine.GetEffective(track, State.CurrentFrame) is null && track.Keyframes.Count > 0)
            await State.SeekToFrameAsync(track.Keyframes[0].FrameIndex);
    }

    private async Task RelabelSelected(ChangeEventArgs e)
    {
        // Ignores the placeholder, empty or non-numeric values, and any id not found in
        // State.Labels.
        if (!int.TryParse(e.Value?.ToString(), out int labelId)) return;
        var label = State.Labels.FirstOrDefault(l => l.Id == labelId);
        if (label is not null) await State.RelabelSelectedAsync(label);
    }

    public void Dispose() => State.Changed -= OnStateChanged;
}
