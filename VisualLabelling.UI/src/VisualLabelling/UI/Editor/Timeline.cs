using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.UI.Components;

namespace VisualLabelling.UI.Editor;

/// <summary>
/// The shared timeline: a clickable track per object, keyframe diamonds, and dotted
/// "out of shot" gaps. Click a diamond to jump there; right-click one to delete it;
/// shift-click a row to add that object to the selection.
///
/// <list type="bullet">
///   <item>The timeline is scaled to the <i>playable</i> range.</item>
///   <item>When the video is longer than the free annotation cap, the band beyond the
///   cap is marked <b>Locked</b> and clicking its chip opens the upgrade dialog.</item>
/// </list>
/// </summary>
public class Timeline : ComponentBase, IDisposable
{
    [CascadingParameter]
    public EditorState State { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match elements
        // across renders; reusing or reordering them inside loops or conditionals breaks that
        // matching.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vl-timeline");

        if (State.IsLengthCapped)
        {
            // Both the allowed band's width and the locked band's left edge use this one
            // percentage, so the two always meet exactly at the cap frame.
            string capPosition = Pct(State.MaxAnnotatableFrame);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "vl-limit-bar");
            builder.AddAttribute(4, "title", LockedTitle);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "vl-limit-allowed");
            builder.AddAttribute(7, "style", "width:" + capPosition);
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "vl-limit-locked");
            builder.AddAttribute(11, "style", "left:" + capPosition);

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "vl-limit-chip");
            // The chip is the only way into the upgrade dialog from here; the rest of the limit
            // bar shows only the tooltip.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestUpgrade()));
            builder.OpenComponent<ProBadge>(15);
            builder.AddComponentParameter(16, "Small", true);
            builder.CloseComponent();
            builder.AddMarkupContent(17, " ");
            builder.OpenElement(18, "span");
            builder.AddContent(19, "Annotation stops at ");
            builder.AddContent(20, FreeSecondsLabel);
            builder.CloseElement();
            builder.CloseElement(); // button

            builder.CloseElement(); // locked band
            builder.CloseElement(); // limit bar
        }

        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "class", "vl-scrub");
        builder.AddAttribute(23, "type", "range");
        builder.AddAttribute(24, "min", "0");
        // The scrubber runs over the whole playable range, not just the annotatable part, so
        // frames past the cap can still be reached for playback.
        builder.AddAttribute(25, "max", State.LastFrame);
        builder.AddAttribute(26, "step", "1");
        builder.AddAttribute(27, "value", State.CurrentFrame);
        builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnScrub));
        builder.CloseElement();

        if (State.Annotations.Tracks.Count > 0)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "vl-track-rows");

            foreach (TrackedObject track in State.Annotations.Tracks)
            {
                string color = track.Label.ColorHex;

                builder.OpenElement(31, "div");
                // A null class part concatenates as empty, leaving a trailing space on rows that
                // are not selected.
                builder.AddAttribute(32, "class", "vl-track-row " + (State.IsSelected(track.Id) ? "vl-selected" : null));
                // Shift-click adds to or removes from the selection; a plain click replaces it.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => SelectRow(track, e.ShiftKey)));

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "vl-track-label");
                builder.AddAttribute(36, "style", "color:" + color);
                builder.AddContent(37, track.Label.Name);
                builder.AddContent(38, " #");
                builder.AddContent(39, track.TrackNumber);
                builder.CloseElement();
                builder.AddMarkupContent(40, " ");

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "vl-track-lane");

                // Each lane draws its own locked overlay at the same cap position as the limit
                // bar, so the lock lines up vertically across every row.
                if (State.IsLengthCapped)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "vl-lane-locked");
                    builder.AddAttribute(45, "style", "left:" + Pct(State.MaxAnnotatableFrame));
                    builder.CloseElement();
                }

                if (track.Keyframes.Count > 0)
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "vl-track-span");
                    builder.AddAttribute(48, "style",
                        "left:" + Pct(track.Keyframes[0].FrameIndex) + "; width:" + SpanWidth(track) + "; background:" + color);
                    builder.CloseElement();
                }

                // Gaps are drawn after the span so they stack above it, and keyframe diamonds come
                // last so they stay on top and clickable.
                foreach (var (from, to) in Gaps(track))
                {
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "vl-track-gap");
                    builder.AddAttribute(51, "title", $"Out of shot: frames {from}–{to}");
                    builder.AddAttribute(52, "style", "left:" + Pct(from) + "; width:" + Width(to - from));
                    builder.CloseElement();
                }

                foreach (KeyframeAnnotation keyframe in track.Keyframes)
                {
                    int frameIndex = keyframe.FrameIndex;
                    string title = keyframe.IsOutside
                        ? $"Frame {frameIndex} — object leaves here (right-click to delete)"
                        : $"Frame {frameIndex} (right-click to delete)";

                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "vl-kf " + (keyframe.IsOutside ? "vl-kf-outside" : null));
                    builder.AddAttribute(55, "style", "left:" + Pct(frameIndex) + "; border-color:" + color);
                    builder.AddAttribute(56, "title", title);
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SeekToFrameAsync(frameIndex)));
                    // Without stopping propagation, clicking a diamond would also fire the row's
                    // onclick and change the selection.
                    builder.AddEventStopPropagationAttribute(58, "onclick", true);
                    builder.AddAttribute(59, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteKeyframe(track, frameIndex)));
                    // Suppresses the browser context menu so a right-click only deletes the
                    // keyframe.
                    builder.AddEventPreventDefaultAttribute(60, "oncontextmenu", true);
                    builder.CloseElement();
                }

                builder.CloseElement(); // lane
                builder.CloseElement(); // row
            }

            builder.CloseElement(); // rows
        }

        builder.CloseElement(); // timeline
    }

    protected override void OnInitialized() => State.Changed += OnStateChanged;

    /// <summary>
    /// Changed may be raised off the renderer's sync context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnStateChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>"10s" style label for the free-tier chip.</summary>
    private string FreeSecondsLabel => $"{State.Limits.MaxAnnotatableSeconds:0}s";

    // The Pro feature this lock is for is FullVideoLength.
    private string LockedTitle =>
        $"The free tier annotates the first {State.Limits.MaxAnnotatableSeconds:0} seconds. " +
        $"The rest of the video still plays — upgrade to Pro to annotate it.";

    private void RequestUpgrade() => State.RequestUpgrade(ProFeature.FullVideoLength, LockedTitle);

    private void SelectRow(TrackedObject track, bool additive)
    {
        if (additive)
            State.ToggleTrackInSelection(track.Id);
        else
            State.SelectTrack(track.Id);
    }

    /// <summary>
    /// Intervals of this track's own range in which it is out of shot — from a frame
    /// that carries <c>IsOutside</c> to the next keyframe (or the end of its range).
    /// </summary>
    private IEnumerable<(int From, int To)> Gaps(TrackedObject track)
    {
        for (int i = 0; i < track.Keyframes.Count; i++)
        {
            if (!track.Keyframes[i].IsOutside) continue;

            int from = track.Keyframes[i].FrameIndex;
            // This assumes keyframes are ordered by frame. A gap ends at the next keyframe,
            // whatever its flag, or at the track's end clamped to LastFrame. For example, outside
            // at frame 40 with no later keyframe and EndFrame 120 in a 100-frame video gives the
            // gap (40, 100).
            int to = i + 1 < track.Keyframes.Count
                ? track.Keyframes[i + 1].FrameIndex
                : Math.Min(track.EndFrame ?? State.LastFrame, State.LastFrame);
            // Empty or inverted intervals are skipped. This happens when the outside keyframe is
            // the last one and sits at or beyond the clamped end.
            if (to > from) yield return (from, to);
        }
    }

    private Task OnScrub(ChangeEventArgs e)
    {
        // A missing or non-numeric value leaves the frame unchanged instead of throwing.
        if (!int.TryParse(e.Value?.ToString(), out int frame))
            return Task.CompletedTask;

        return State.SeekToFrameAsync(frame);
    }

    private Task DeleteKeyframe(TrackedObject track, int frameIndex)
    {
        // The keyframe is only deleted when the state allows annotating; otherwise the right-click
        // does nothing here.
        if (!State.EnsureCanAnnotate())
            return Task.CompletedTask;

        return State.Annotations.DeleteKeyframeAsync(track, frameIndex);
    }

    /// <summary>
    /// Position of a playable frame as a percentage. Both the scrubber and the track
    /// rows use this, so a frame past the cap renders past the cap — which is what
    /// lets the lock band extend to it.
    /// </summary>
    private string Pct(int frame) =>
        (State.LastFrame == 0 ? 0 : frame * 100.0 / State.LastFrame).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>Width of a span of playable frames, as a percentage of the timeline.</summary>
    private string Width(int frames) =>
        (State.LastFrame == 0 ? 0 : frames * 100.0 / State.LastFrame).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// How far the row is filled. Drawn to the end of the track's own range, where one
    /// exists — a span that runs past the cap is drawn through the cap, where the lock
    /// band covers it.
    /// </summary>
    private string SpanWidth(TrackedObject track)
    {
        // The caller only invokes this when at least one keyframe exists, so index 0 is always
        // present.
        int from = track.Keyframes[0].FrameIndex;
        int to = Math.Min(track.EndFrame ?? State.LastFrame, State.LastFrame);
        // Clamped at zero so a first keyframe beyond the clamped end never produces a negative CSS
        // width.
        double width = State.LastFrame == 0 ? 0 : Math.Max(0, to - from) * 100.0 / State.LastFrame;
        return width.ToString("0.###", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Unsubscribing is required because the component's lifetime is shorter than the cascaded
    /// state's; without it the state would keep calling into a disposed component.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;
}
