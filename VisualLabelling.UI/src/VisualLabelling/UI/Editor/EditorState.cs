using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.UI.Editor;

/// <summary>
/// The state of one open editing session.
///
/// It is deliberately not the <see cref="AnnotationSession"/>.  The session is
/// the *data* — tracks, keyframes, history — and it knows nothing about which
/// tool is active, which video is displayed, or whether anything is selected.
/// Coupling the two would mean every cursor move invalidated the whole data
/// model, which is precisely the wrong shape.
///
/// Here the state owns the *intent* (which tool, which track, where playback
/// should be) and the component that owns the surface reads it.  That is what
/// makes the editor testable without a browser: the state moves, the picture
/// follows, and tests can assert on the state.
///
/// Position is stored as a frame index, never as seconds.  A frame index
/// round-trips exactly; seconds do not.
/// </summary>
public sealed class EditorState
{
    public EditorState(Video video)
    {
        Video = video;
        PlaybackRate = 1.0;
        // Limits start as Pro, which places no restriction, until the owner assigns the tier for
        // this video.
        Limits = TierLimits.Pro;
        Labels = new List<Label>();
        _selectedTrackIds = new HashSet<int>();
        Zoom = 1.0;
        _clipboard = new List<ClipboardShape>();
    }

    public Video Video { get; }
    public double Fps => Video.Fps;
    public int FrameCount => Video.FrameCount;

    /// <summary>Last addressable frame.  Zero for an empty or unreadable video, so callers never produce <c>-1</c>.</summary>
    public int LastFrame => System.Math.Max(0, Video.FrameCount - 1);

    // --- playback ----------------------------------------------------------

    /// <summary>
    /// The frame currently on screen.  An integer, and the one source of
    /// position truth for the editor: the title bar, transport controls, timeline,
    /// and every draw path read *this* value.
    ///
    /// <para>It is set from two directions:</para>
    /// <list type="bullet">
    ///   <item><description><b>Backdrop → editor</b> (the common case).  The
    ///   backdrop reports the frame it has actually displayed through
    ///   <see cref="NotifyDisplayedFrame"/>.</description></item>
    ///   <item><description><b>Editor → backdrop</b> (explicit request).  Seek,
    ///   step and the Play/Stop button move the frame through
    ///   <see cref="SeekToFrameAsync"/>.</description></item>
    /// </list>
    /// </summary>
    public int CurrentFrame { get; private set; }

    /// <summary>
    /// Whether the backdrop video element is genuinely playing.  Lets the Space
    /// key, the Play button, and the title bar all agree without each holding
    /// its own flag that could drift.
    ///
    /// Like <see cref="CurrentFrame"/>, this has two directions but no second
    /// definition: play/pause transitions that did not come through the editor
    /// are reported back through <see cref="NotifyPlayState"/>.
    /// </summary>
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Set once the backdrop reports a decodable stream.
    ///
    /// <para>Until this is true there is no current frame to seek to or draw
    /// over, even though <see cref="FrameCount"/> may already be correct.</para>
    /// </summary>
    public bool MediaReady { get; private set; }

    public double PlaybackRate { get; private set; }

    /// <summary>Raised on every change so subscribers can re-read state.</summary>
    public event Action? Changed;

    // --- tier limits ---------------------------------------------------------

    /// <summary>
    /// Free-tier restrictions that apply to this video (see <see cref="TierLimits"/>).
    /// Defaults to <see cref="TierLimits.Pro"/> — no limits.
    /// </summary>
    public TierLimits Limits { get; set; }

    /// <summary>
    /// The last frame on which new shapes may be drawn or edited.
    /// </summary>
    public int MaxAnnotatableFrame => Limits.MaxAnnotatableFrame(Video);

    /// <summary>Whether this particular video exceeds the free-tier length cap.</summary>
    public bool IsLengthCapped => Limits.IsLengthCapped(Video);

    /// <summary>
    /// True when the current frame is within the range the current tier may annotate.
    /// </summary>
    public bool CanAnnotateCurrentFrame => CurrentFrame <= MaxAnnotatableFrame;

    /// <summary>
    /// The client asked for an upgrade prompt.  Raised by guarded actions; the
    /// owning view is responsible for actually presenting one.
    /// </summary>
    public event Action<ProFeature, string>? UpgradeRequested;

    public void RequestUpgrade(ProFeature feature, string reason) => UpgradeRequested?.Invoke(feature, reason);

    /// <summary>
    /// Guard used before any action that creates or edits shapes.  Returns false —
    /// and asks the owner to explain itself — when the current frame is past
    /// the tier's limit.  Read-only actions (seek, scrub, export) must NOT call
    /// this: the content is there to be seen.
    /// </summary>
    public bool EnsureCanAnnotate()
    {
        // The check compares the current frame against MaxAnnotatableFrame, so a frame exactly at
        // the limit is still allowed.
        if (CanAnnotateCurrentFrame) return true;
        RequestUpgrade(ProFeature.FullVideoLength,
            $"The free tier annotates the first {Limits.MaxAnnotatableSeconds:0} seconds of a video. " +
            "Upgrade to Pro to annotate the whole clip.");
        return false;
    }

    /// <summary>
    /// Owns annotations after a video is open.  Null until then; the history
    /// properties treat null as "nothing to undo or redo".
    /// </summary>
    public AnnotationSession? Annotations { get; set; }

    // --- labels ------------------------------------------------------------

    public List<Label> Labels { get; set; }

    // --- tool / selection --------------------------------------------------

    public EditorTool Tool { get; private set; }
    public Label? SelectedLabel { get; private set; }

    // --- selection ---------------------------------------------------------

    /// <summary>
    /// Selection is a SET of tracks, not one.
    ///
    /// Most actions that work on a single track still need one track to refer
    /// to, so a *primary* id (<see cref="SelectedTrackId"/>) is kept alongside
    /// the set.  The primary is always a member of the set, or null.
    /// </summary>
    private readonly HashSet<int> _selectedTrackIds;
    public int? SelectedTrackId { get; private set; }

    public IReadOnlySet<int> SelectedTrackIds => _selectedTrackIds;
    public bool IsSelected(int trackId) => _selectedTrackIds.Contains(trackId);
    public int SelectionCount => _selectedTrackIds.Count;

    // --- view --------------------------------------------------------------

    public double Zoom { get; private set; }
    public double PanX { get; private set; }
    public double PanY { get; private set; }

    /// <summary>
    /// Why <paramref name="tool"/> cannot be used right now, or null if it can.
    ///
    /// Every guard goes through here so the panel can disable the button and
    /// say why.
    /// </summary>
    public string? ToolUnavailableReason(EditorTool tool)
    {
        // Select never creates shapes, so it needs no label and no schema.
        if (tool == EditorTool.Select) return null;
        if (Labels.Count == 0)
            return "Add a label on the project page before drawing — every shape has to belong to one.";
        if (tool == EditorTool.Keypoints)
        {
            // A null SelectedLabel passes a null schema, which is treated the same as a label that
            // has no schema.
            var schema = KeypointSchema.FromJson(SelectedLabel?.KeypointSchemaJson);
            if (schema is null)
                return $"‘{SelectedLabel?.Name}’ has no keypoint schema, so points cannot be placed. " +
                       $"Define one with the ✳ button beside the label on the project page.";
        }
        return null;
    }

    /// <summary>Last refusal, for the panel to display.  Cleared on a successful switch.</summary>
    public string? ToolRefusal { get; private set; }

    public void SetTool(EditorTool tool)
    {
        var refusal = ToolUnavailableReason(tool);
        // A refusal leaves both Tool and the selection as they were. Changed still fires so the
        // panel can show the reason.
        if (refusal is not null)
        {
            ToolRefusal = refusal;
            Changed?.Invoke();
            return;
        }

        ToolRefusal = null;
        Tool = tool;
        // Drawing a new shape deselects whatever was active.
        if (tool is not EditorTool.Select)
        {
            SelectedTrackId = null;
            _selectedTrackIds.Clear();
        }
        Changed?.Invoke();
    }

    public void SetSelectedLabel(Label label)
    {
        SelectedLabel = label;
        // A new label may make a previously refused tool usable, so the stale refusal text is
        // cleared.
        ToolRefusal = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Single selection — a plain click.  Replaces whatever was there.
    /// Pass null to deselect.
    /// </summary>
    public void SelectTrack(int? trackId)
    {
        _selectedTrackIds.Clear();
        SelectedTrackId = trackId;
        // Passing null clears the selection without changing the tool. Only a real selection
        // forces the Select tool.
        if (trackId is int id)
        {
            _selectedTrackIds.Add(id);
            Tool = EditorTool.Select;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Shift-click: <b>toggle</b> membership rather than only adding.
    /// </summary>
    public void ToggleTrackInSelection(int trackId)
    {
        // Add returns false for an id that is already present. The same call therefore both
        // detects membership and inserts, which is what makes this a toggle.
        if (_selectedTrackIds.Add(trackId))
        {
            // A fresh member becomes the primary, so the transform panel always
            // refers to what was just asked for.
            SelectedTrackId = trackId;
        }
        else
        {
            _selectedTrackIds.Remove(trackId);
            if (SelectedTrackId == trackId)
                SelectedTrackId = _selectedTrackIds.Count > 0 ? _selectedTrackIds.First() : null;
        }
        Tool = EditorTool.Select;
        Changed?.Invoke();
    }

    /// <summary>Select every instance that exists on the current frame (interpolated or not).</summary>
    public void SelectAll()
    {
        _selectedTrackIds.Clear();
        // This requires Annotations to be set; it throws before a video is open.
        foreach (var eff in Annotations!.GetEffective(CurrentFrame))
            _selectedTrackIds.Add(eff.Track.Id);
        SelectedTrackId = _selectedTrackIds.Count > 0 ? _selectedTrackIds.First() : null;
        // Only switch to the Select tool when something was actually selected. An empty frame
        // leaves the current drawing tool alone.
        if (_selectedTrackIds.Count > 0) Tool = EditorTool.Select;
        Changed?.Invoke();
    }

    /// <summary>Promote a track that is already selected to be the primary, without touching the set.</summary>
    public void MakePrimary(int trackId)
    {
        if (!_selectedTrackIds.Contains(trackId)) return;
        SelectedTrackId = trackId;
        Changed?.Invoke();
    }

    // --- undo / redo ---------------------------------------------------

    public bool CanUndo => Annotations?.CanUndo ?? false;
    public bool CanRedo => Annotations?.CanRedo ?? false;
    public string? UndoDescription => Annotations?.UndoDescription;
    public string? RedoDescription => Annotations?.RedoDescription;

    public async Task UndoAsync()
    {
        if (Annotations is null || !Annotations.CanUndo) return;
        await Annotations.UndoAsync();
        DropSelectionIfGone();
    }

    public async Task RedoAsync()
    {
        if (Annotations is null || !Annotations.CanRedo) return;
        await Annotations.RedoAsync();
        DropSelectionIfGone();
    }

    /// <summary>Undo can delete the shape you were editing; do not leave a handle set pointing at nothing.</summary>
    private void DropSelectionIfGone()
    {
        // The ids to drop are collected into a list first, because removing from a HashSet while
        // enumerating it throws.
        var gone = _selectedTrackIds.Where(id => Annotations!.FindTrack(id) is null).ToList();
        if (gone.Count == 0) return;
        foreach (var id in gone) _selectedTrackIds.Remove(id);
        // Only reassign the primary when it was itself removed. A surviving primary stays put, so
        // the transform panel keeps pointing at the shape the user chose.
        if (SelectedTrackId is int primaryId && !_selectedTrackIds.Contains(primaryId))
            SelectedTrackId = _selectedTrackIds.Count > 0 ? _selectedTrackIds.First() : null;
        Changed?.Invoke();
    }

    // --- bulk operations -----------------------------------------------

    public List<TrackedObject> SelectedTracks() =>
        Annotations!.Tracks.Where(t => _selectedTrackIds.Contains(t.Id)).ToList();

    /// <summary>
    /// Delete every selected track as ONE undo step.
    /// </summary>
    public async Task DeleteSelectedAsync()
    {
        // The track list is fixed before the batch starts, so deletions inside the loop do not
        // change the collection being iterated.
        var tracks = SelectedTracks();
        await Annotations!.RunAsBatchAsync($"Delete {tracks.Count} objects", async () =>
        {
            foreach (var track in tracks) await Annotations.DeleteTrackAsync(track);
        });
        // Deselection happens after the batch, so the selection never names tracks that are
        // already deleted. Any tracks deleted here are gone from the set afterwards.
        SelectTrack(null);
    }

    public async Task RelabelSelectedAsync(Label label)
    {
        var tracks = SelectedTracks();
        await Annotations!.RunAsBatchAsync($"Relabel {tracks.Count} objects", async () =>
        {
            foreach (var track in tracks) await Annotations.SetTrackLabelAsync(track, label);
        });
        Changed?.Invoke();
    }

    // --- clipboard / copy-paste ----------------------------------------

    /// <summary>
    /// An in-process clipboard of shape geometry — deliberately NOT the OS one.
    ///
    /// Copying between two objects is never a cross-application operation, so
    /// the OS clipboard is the wrong tool.  Geometry is stored as JSON at copy
    /// time: a later resize of the source must not move the paste, which it
    /// would if the clipboard held a reference.
    /// </summary>
    private readonly List<ClipboardShape> _clipboard;

    private sealed record ClipboardShape(int LabelId, ShapeType ShapeType, string GeometryJson);

    public bool CanPaste => _clipboard.Count > 0;

    public void CopySelection()
    {
        // Copying replaces the clipboard even when nothing ends up copied. Copying with an empty
        // selection, or on a frame where none of the selected tracks appear, leaves CanPaste
        // false.
        _clipboard.Clear();
        foreach (var track in SelectedTracks())
        {
            // Geometry is taken as it looks on the current frame, interpolated if necessary. A
            // track with no instance here is skipped, so the clipboard may hold fewer shapes than
            // are selected.
            var eff = InterpolationEngine.GetEffective(track, CurrentFrame);
            if (eff is null) continue;
            _clipboard.Add(new ClipboardShape(
                track.LabelId, track.ShapeType, GeometryJson.Serialize(eff.Geometry)));
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Paste the clipboard at the current frame as ONE undo step.
    /// </summary>
    public async Task PasteAsync()
    {
        // The clipboard check comes before the tier guard, so pasting nothing never raises an
        // upgrade prompt. The guard applies to the current frame, not the frame the shapes were
        // copied from.
        if (_clipboard.Count == 0 || !EnsureCanAnnotate()) return;

        // Ids are gathered inside the batch but applied to the selection only after it completes.
        // The new selection then matches the tracks that actually exist once the undo step is
        // recorded.
        var created = new List<int>();
        await Annotations!.RunAsBatchAsync($"Paste {_clipboard.Count} objects", async () =>
        {
            foreach (var shape in _clipboard)
            {
                var geometry = GeometryJson.Deserialize(shape.ShapeType, shape.GeometryJson);
                var track = await Annotations.CreateTrackAsync(
                    shape.LabelId, shape.ShapeType, CurrentFrame, geometry);
                created.Add(track.Id);
            }
        });

        _selectedTrackIds.Clear();
        foreach (var id in created) _selectedTrackIds.Add(id);
        // The last pasted shape becomes the primary, which is always a member of the set just
        // filled. An empty clipboard cannot reach this point, because line 378 returns first.
        SelectedTrackId = created.Count > 0 ? created[^1] : null;
        Tool = EditorTool.Select;
        Changed?.Invoke();
    }

    /// <summary>Copy + paste in one gesture — the same clipboard, so Ctrl+C then Ctrl+V behaves identically.</summary>
    public async Task DuplicateSelectionAsync()
    {
        // Duplicate overwrites the shared clipboard. After it, Ctrl+V pastes the duplicated shapes
        // again, not whatever was copied earlier.
        CopySelection();
        await PasteAsync();
    }

    // --- zoom / fit -----------------------------------------------------

    public void SetZoomPan(double zoom, double panX, double panY)
    {
        // Zoom is kept between 0.2 and 12 times; for example, a request of 20 becomes 12. Pan
        // values are stored unclamped.
        Zoom = System.Math.Clamp(zoom, 0.2d, 12d);
        PanX = panX;
        PanY = panY;
        Changed?.Invoke();
    }

    /// <summary>
    /// Supplied by the hosting view because the surface owns the viewport
    /// measurements — the state does not know how big the canvas is on screen.
    ///
    /// <para>The callback computes the zoom that fits and writes it back through
    /// <see cref="SetZoomPan"/>.</para>
    /// </summary>
    public Func<Task>? FitHandler { get; set; }

    /// <summary>
    /// Without a FitHandler, fitting does nothing and completes immediately.
    /// </summary>
    public Task FitToViewAsync() => FitHandler?.Invoke() ?? Task.CompletedTask;

    /// <summary>For handlers that mutate tracks directly and need the views to repaint.</summary>
    public void NotifyAnnotationsChanged() => Changed?.Invoke();

    /// <summary>
    /// Keyboard shortcuts are routed through one event so every surface reaches
    /// the same decision for the same key.
    /// </summary>
    public event Action<string>? KeyPressed;

    public void NotifyKey(string key) => KeyPressed?.Invoke(key);

    public Func<int, Task>? SeekHandler { get; set; }
    public Func<bool, Task>? PlayHandler { get; set; }
    public Func<double, Task>? RateHandler { get; set; }

    /// <summary>
    /// Report the frame the backdrop has decoded and is displaying now.
    ///
    /// <para>The frame is clamped to the video's range, so
    /// <see cref="CurrentFrame"/> is always the frame actually on screen rather
    /// than the last one someone asked for.</para>
    ///
    /// <para>An identical frame is a no-op: re-notifying the whole view tree for
    /// a number that has not moved would be pure churn.</para>
    /// </summary>
    public void NotifyDisplayedFrame(int frameIndex)
    {
        // Clamping to LastFrame rather than FrameCount - 1 keeps an empty video at frame 0 instead
        // of -1. The equality test runs on the clamped value, so two out-of-range reports that
        // clamp to the same frame raise Changed only once.
        frameIndex = System.Math.Clamp(frameIndex, 0, LastFrame);
        if (frameIndex == CurrentFrame) return;
        CurrentFrame = frameIndex;
        Changed?.Invoke();
    }

    /// <summary>
    /// Report a play/pause transition of the video element.  An unchanged
    /// state is a no-op.
    /// </summary>
    public void NotifyPlayState(bool playing)
    {
        if (playing == IsPlaying) return;
        IsPlaying = playing;
        Changed?.Invoke();
    }

    /// <summary>
    /// Called when the backdrop reports a decodable stream.
    ///
    /// <para>One flag here is what lets every consumer become enabled on the same
    /// event rather than each guessing at "ready" from a different property.</para>
    /// </summary>
    public void NotifyMediaReady()
    {
        // Readiness is never reset here; once set, it stays true for this state.
        MediaReady = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Move to an absolute frame, clamped to the video's range.
    /// </summary>
    public Task SeekToFrameAsync(int frameIndex) =>
        SeekHandler?.Invoke(System.Math.Clamp(frameIndex, 0, LastFrame)) ?? Task.CompletedTask;

    public async Task TogglePlayAsync()
    {
        // With no handler attached, the button does nothing. IsPlaying only changes when the
        // backdrop reports back through NotifyPlayState.
        if (PlayHandler is not null) await PlayHandler(!IsPlaying);
    }

    public async Task StepAsync(int deltaFrames)
    {
        // Stepping while playing should pause first rather than stepping relative
        // to a frame that is about to move anyway.
        if (IsPlaying && PlayHandler is not null) await PlayHandler(false);
        // Stepping past either end is clamped by SeekToFrameAsync. For example, stepping -1 from
        // frame 0 stays at frame 0.
        await SeekToFrameAsync(CurrentFrame + deltaFrames);
    }

    public async Task SetRateAsync(double rate)
    {
        // PlaybackRate is stored before the handler runs and is not clamped. It records what was
        // asked for, even if no RateHandler is attached.
        PlaybackRate = rate;
        if (RateHandler is not null) await RateHandler(rate);
        Changed?.Invoke();
    }
}
