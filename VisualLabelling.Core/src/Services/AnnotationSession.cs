using System.Text.Json;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Services;

/// <summary>
/// Keeps the tracked-object overlay for a video in memory and mirrors every edit to storage.
/// The overlay is what the viewport draws, so painting the current frame never reads from the database.
///
/// Every user edit is also pushed onto an undo history, so the interface exposes one generic
/// undo/redo rather than per-feature hooks. An edit is either a single persisted change, or
/// several wrapped in <see cref="RunAsBatchAsync"/>, which are then kept together as one step.
///
/// Track objects are matched by their database id. Undoing a delete recreates the row, which gives
/// it a fresh id - so each step holds a <see cref="TrackHandle"/> that it rebinds to wherever that
/// object ended up, rather than holding a TrackedObject reference that the delete would disconnect.
/// </summary>
public sealed class AnnotationSession
{
    private readonly IAnnotationService _service;
    private readonly int _videoId;
    private readonly Dictionary<int, TrackHandle> _handles;
    private readonly List<IUndoStep> _undo;
    private readonly List<IUndoStep> _redo;
    private bool _replaying;
    private List<IUndoStep>? _batch;

    /// <summary>How many edits deep the undo memory goes before the oldest one is dropped.</summary>
    public const int MaxHistoryDepth = 100;

    public AnnotationSession(IAnnotationService service, int videoId)
    {
        _service = service;
        _videoId = videoId;
        _handles = new Dictionary<int, TrackHandle>();
        _undo = new List<IUndoStep>();
        _redo = new List<IUndoStep>();
        Tracks = [];
    }

    public List<TrackedObject> Tracks { get; private set; }

    /// <summary>Raised after every edit, so a labeller that shows this data can recompute.</summary>
    public event Action? Changed;

    public async Task LoadAsync()
    {
        Tracks = await _service.GetTracksAsync(_videoId);
        // Steps from an earlier load hold handles to objects this reload has replaced, so the
        // history is dropped.
        ClearHistory();
    }

    /// <summary>Every object labelled at a frame, in list order. Each shape is resolved at this
    /// frame exactly once.</summary>
    public IEnumerable<EffectiveAnnotation> GetEffective(int frameIndex)
    {
        // Calling InterpolationEngine once per track per frame keeps each shape resolved once, as
        // the summary promises.
        foreach (TrackedObject track in Tracks)
        {
            EffectiveAnnotation? effective = InterpolationEngine.GetEffective(track, frameIndex);
            if (effective != null) yield return effective;
        }
    }

    public TrackedObject? FindTrack(int trackId) => Tracks.FirstOrDefault(t => t.Id == trackId);

    /// <summary>True when there is an edit to take back.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>True when an undone edit can be re-applied.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>What the next <see cref="UndoAsync"/> would take back, for a tooltip. Null when there is nothing.</summary>
    public string? UndoDescription => _undo.Count > 0 ? _undo[^1].Description : null;

    public string? RedoDescription => _redo.Count > 0 ? _redo[^1].Description : null;

    /// <summary>
    /// Forgets every edit, along with the handles the history held into the objects it touched.
    /// </summary>
    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        // Handles still held by dropped steps are then unreachable. HandleFor makes new ones on
        // demand.
        _handles.Clear();
    }

    /// <summary>Takes back the most recent edit. A no-op when there is none.</summary>
    public async Task UndoAsync()
    {
        if (_undo.Count == 0) return;

        IUndoStep step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);

        // The step is moved to redo only after its replay finishes. If the replay throws, the step
        // is in neither list.
        await ReplayAsync(step.UndoAsync);
        _redo.Add(step);
        Changed?.Invoke();
    }

    /// <summary>Puts back an edit that <see cref="UndoAsync"/> took back. A no-op when there is none.</summary>
    public async Task RedoAsync()
    {
        if (_redo.Count == 0) return;

        IUndoStep step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);

        await ReplayAsync(step.RedoAsync);
        _undo.Add(step);
        Changed?.Invoke();
    }

    // Replays do the same work the original edit did, which would otherwise be recorded as new
    // edits - and that would empty the very redo history the replay is stepping through.
    private async Task ReplayAsync(Func<Task> action)
    {
        _replaying = true;
        try { await action(); }
        finally { _replaying = false; }
    }

    private void Record(IUndoStep step)
    {
        // Steps that run during undo or redo call the Core methods and not the public ones, but a
        // public method reached during a replay must still not push a new entry.
        if (_replaying) return;

        // Inside a batch the individual edits are folded into one entry by
        // RunAsBatchAsync afterwards, so they must not also be kept as separate steps.
        if (_batch != null)
        {
            _batch.Add(step);
            return;
        }

        _undo.Add(step);
        // Caps history at MaxHistoryDepth. The 101st edit pushes out the oldest, which then can no
        // longer be undone.
        if (_undo.Count > MaxHistoryDepth)
            _undo.RemoveAt(0);

        // A fresh edit after a redo is a branch in history, so what had been undone can never come back.
        _redo.Clear();
    }

    /// <summary>
    /// Runs the work as one undoable change even though it persists more than one edit.
    ///
    /// Nesting is a no-op: only the outermost call collects steps, and it records the lot.
    /// </summary>
    public async Task RunAsBatchAsync(string description, Func<Task> work)
    {
        // Nested calls and replays run the work straight through. Opening a second collector would
        // split one user action into separate history entries, and during a replay Record ignores
        // every step anyway.
        if (_batch != null || _replaying)
        {
            await work();
            return;
        }

        _batch = [];
        try
        {
            await work();
        }
        finally
        {
            // Runs in finally, so steps already persisted before a failure still land in history
            // as one entry and can be undone. Without it a thrown edit would leave _batch set, and
            // every later edit would be swallowed into a batch that is never recorded.
            List<IUndoStep> steps = _batch;
            _batch = null;

            // An empty batch records nothing. A batch of one records the inner step itself, so its
            // own description shows in the tooltip rather than the batch description.
            if (steps.Count == 1) Record(steps[0]);
            else if (steps.Count > 1) Record(new CompositeStep(description, steps));
        }

        Changed?.Invoke();
    }

    /// <summary>Persists a brand-new object and adds it to the overlay.</summary>
    public async Task<TrackedObject> CreateTrackAsync(int labelId, ShapeType shapeType,
                                                      int frameIndex, IGeometry geometry)
    {
        var handle = new TrackHandle();
        TrackedObject track = await CreateTrackCoreAsync(handle, labelId, shapeType, frameIndex, geometry);
        Record(new CreateTrackStep(this, handle, labelId, shapeType, frameIndex,
            GeometryJson.Serialize(geometry)));
        Changed?.Invoke();
        return track;
    }

    /// <summary>Adds a keyframe, or rewrites the geometry of one that already exists.</summary>
    public async Task UpsertKeyframeAsync(TrackedObject track, int frameIndex, IGeometry geometry)
    {
        TrackHandle handle = HandleFor(track);

        // Read the value being replaced only to record it.
        string? previous = track.Keyframes.FirstOrDefault(k => k.FrameIndex == frameIndex)?.GeometryJson;

        await UpsertKeyframeCoreAsync(track, frameIndex, geometry);
        Record(new UpsertKeyframeStep(this, handle, track.ShapeType, frameIndex, previous,
            GeometryJson.Serialize(geometry)));
        Changed?.Invoke();
    }

    /// <summary>Removes the keyframe at this frame, or the whole track when it is the last one.</summary>
    public async Task DeleteKeyframeAsync(TrackedObject track, int frameIndex)
    {
        KeyframeAnnotation? keyframe = track.Keyframes.FirstOrDefault(k => k.FrameIndex == frameIndex);
        if (keyframe == null) return;

        // The last keyframe is the object itself - an object with no keyframe has no geometry and
        // nothing to draw, so the whole object goes instead.
        if (track.Keyframes.Count <= 1)
        {
            await DeleteTrackAsync(track);
            return;
        }

        TrackHandle handle = HandleFor(track);
        string removed = keyframe.GeometryJson;

        await DeleteKeyframeCoreAsync(track, frameIndex);
        Record(new DeleteKeyframeStep(this, handle, track.ShapeType, frameIndex, removed, keyframe.IsOutside));
        Changed?.Invoke();
    }

    /// <summary>Removes a track - and, because that is a cascade, everything drawn from it.</summary>
    public async Task DeleteTrackAsync(TrackedObject track)
    {
        TrackHandle handle = HandleFor(track);
        TrackSnapshot snapshot = TrackSnapshot.Of(track);

        await DeleteTrackCoreAsync(handle);
        Record(new DeleteTrackStep(this, handle, snapshot));
        Changed?.Invoke();
    }

    /// <summary>Stops tracking from this frame on. Null turns the object's whole lifespan back on.</summary>
    public async Task SetTrackEndAsync(TrackedObject track, int? endFrame)
    {
        TrackHandle handle = HandleFor(track);
        int? previous = track.EndFrame;

        await SetTrackEndCoreAsync(handle, endFrame);
        Record(new SetTrackEndStep(this, handle, previous, endFrame));
        Changed?.Invoke();
    }

    /// <summary>
    /// Hides the object from a frame on, or shows it again. The flag sits on a keyframe, so a frame
    /// without one first gets a keyframe at the geometry the object has there.
    /// </summary>
    public async Task SetOutsideAsync(TrackedObject track, int frameIndex, bool isOutside)
    {
        // An object with no keyframes has nothing to attach the flag to.
        if (track.Keyframes.Count == 0) return;

        await RunAsBatchAsync(
            isOutside ? "Hide object from frame" : "Show object again",
            async () =>
            {
                // A frame that has no keyframe first gets one, made in the same batch so that one
                // undo removes both the flag and the added keyframe.
                if (!track.Keyframes.Any(k => k.FrameIndex == frameIndex))
                {
                    // The interpolated shape is null at frames where the object is not labelled,
                    // for example past its end or while hidden. The last keyframe at or before the
                    // frame is used then, so the object can still be shown again there.
                    IGeometry? geometry = InterpolationEngine.GetEffective(track, frameIndex)?.Geometry
                                          ?? LastGeometryAtOrBefore(track, frameIndex);

                    // A frame before the first keyframe has no geometry at all, so the batch stays
                    // empty and nothing is recorded.
                    if (geometry == null) return;

                    await UpsertKeyframeAsync(track, frameIndex, geometry);
                }

                // Taken after the upsert, so the step holds the same handle as the keyframe step
                // recorded just before it.
                TrackHandle handle = HandleFor(track);
                bool wasOutside = track.Keyframes.First(k => k.FrameIndex == frameIndex).IsOutside;
                await SetKeyframeOutsideCoreAsync(handle, frameIndex, isOutside);
                Record(new SetKeyframeOutsideStep(this, handle, frameIndex, wasOutside, isOutside));
            });
    }

    /// <summary>Where an object last was at or before a frame - its last keyframe, ignoring spans.</summary>
    private static IGeometry? LastGeometryAtOrBefore(TrackedObject track, int frameIndex)
    {
        KeyframeAnnotation? keyframe = null;
        foreach (KeyframeAnnotation k in track.Keyframes)
        {
            // The early break relies on Keyframes being sorted by frame. UpsertKeyframeCoreAsync
            // re-sorts after every insert to keep that true.
            if (k.FrameIndex > frameIndex) break;
            keyframe = k;
        }

        return keyframe == null ? null : GeometryJson.Deserialize(track.ShapeType, keyframe.GeometryJson);
    }

    /// <summary>The stored value for one of the object's attributes, or null when never set.</summary>
    public static string? GetAttribute(TrackedObject track, int attributeDefinitionId)
        => track.AttributeValues.FirstOrDefault(v => v.AttributeDefinitionId == attributeDefinitionId)?.Value;

    /// <summary>Sets an attribute value; an empty or null value clears it.</summary>
    public async Task SetAttributeAsync(TrackedObject track, int attributeDefinitionId, string? value)
    {
        string? previous = GetAttribute(track, attributeDefinitionId);
        // Null and empty both mean unset, so changing one to the other is not an edit and records
        // nothing.
        if (previous == value || (string.IsNullOrEmpty(previous) && string.IsNullOrEmpty(value)))
            return;

        TrackHandle handle = HandleFor(track);
        await SetAttributeCoreAsync(handle, attributeDefinitionId, value);
        Record(new SetAttributeStep(this, handle, attributeDefinitionId, previous, value));
        Changed?.Invoke();
    }

    /// <summary>Changes which class an object belongs to.</summary>
    public async Task SetTrackLabelAsync(TrackedObject track, Label label)
    {
        // Choosing the current class again records no step.
        if (track.LabelId == label.Id) return;

        TrackHandle handle = HandleFor(track);
        Label previous = track.Label;

        await SetTrackLabelCoreAsync(handle, label);
        Record(new SetTrackLabelStep(this, handle, previous, label));
        Changed?.Invoke();
    }

    /// <summary>
    /// Replaces the geometry of every keyframe on a track in one write, by passing each one
    /// through the transform.
    /// </summary>
    public async Task ReplaceAllKeyframesAsync(TrackedObject track,
                                               Func<IGeometry, IGeometry> transform)
    {
        TrackHandle handle = HandleFor(track);

        // ToDictionary throws if two keyframes share a frame. UpsertKeyframeCoreAsync only ever
        // keeps one per frame.
        Dictionary<int, string> before = track.Keyframes
            .ToDictionary(k => k.FrameIndex, k => k.GeometryJson);

        var replacements = new Dictionary<int, IGeometry>();
        foreach (KeyframeAnnotation keyframe in track.Keyframes)
        {
            IGeometry geometry = GeometryJson.Deserialize(track.ShapeType, keyframe.GeometryJson);
            replacements[keyframe.FrameIndex] = transform(geometry);
        }

        await ReplaceAllKeyframesCoreAsync(track, replacements);

        // Read back after the write, so redo replays exactly the stored JSON rather than running
        // the transform again.
        Dictionary<int, string> after = track.Keyframes.ToDictionary(k => k.FrameIndex, k => k.GeometryJson);
        Record(new ReplaceAllKeyframesStep(this, handle, track.ShapeType, before, after));
        Changed?.Invoke();
    }

    // Each mutation below does the persistence and the in-memory change together. The public
    // methods above record an undo step alongside; the steps themselves call these directly, and
    // pass in the handle that was current when the edit was first made so a delete that recreated
    // its object in between still has something to replay against.

    private async Task<TrackedObject> CreateTrackCoreAsync(TrackHandle handle, int labelId, ShapeType shapeType,
                                                           int frameIndex, IGeometry geometry)
    {
        TrackedObject track = await _service.CreateTrackAsync(_videoId, labelId, shapeType, frameIndex, geometry);
        Tracks.Add(track);
        Rebind(handle, track);
        return track;
    }

    private async Task DeleteTrackCoreAsync(TrackHandle handle)
    {
        TrackedObject? track = handle.Current;
        if (track == null) return;

        await _service.DeleteTrackAsync(track.Id);
        Tracks.Remove(track);
        Rebind(handle, null);
    }

    /// <summary>
    /// Puts back an object that was deleted: its keyframes, hidden flags, attributes and end frame.
    /// </summary>
    private async Task RestoreTrackCoreAsync(TrackHandle handle, TrackSnapshot snapshot)
    {
        // A track with no keyframes cannot be recreated, because creation needs a first keyframe's
        // geometry. Undoing its delete then does nothing, and the handle stays unbound.
        if (snapshot.Keyframes.Count == 0) return;

        // The earliest keyframe seeds the new row. The rest are added afterwards, then the hidden
        // flags, because a flag needs its keyframe to exist first.
        KeyframeSnapshot first = snapshot.Keyframes[0];
        TrackedObject track = await CreateTrackCoreAsync(handle, snapshot.LabelId, snapshot.ShapeType,
            first.Frame, GeometryJson.Deserialize(snapshot.ShapeType, first.GeometryJson));

        foreach (KeyframeSnapshot keyframe in snapshot.Keyframes.Skip(1))
            await UpsertKeyframeCoreAsync(track, keyframe.Frame,
                GeometryJson.Deserialize(snapshot.ShapeType, keyframe.GeometryJson));

        foreach (KeyframeSnapshot keyframe in snapshot.Keyframes.Where(k => k.IsOutside))
            await SetKeyframeOutsideCoreAsync(handle, keyframe.Frame, true);

        foreach ((int attributeDefinitionId, string? value) in snapshot.Attributes)
            await SetAttributeCoreAsync(handle, attributeDefinitionId, value);

        if (snapshot.EndFrame != null)
            await SetTrackEndCoreAsync(handle, snapshot.EndFrame);
    }

    private async Task UpsertKeyframeCoreAsync(TrackedObject track, int frameIndex, IGeometry geometry)
    {
        KeyframeAnnotation keyframe = await _service.UpsertKeyframeAsync(track.Id, frameIndex, geometry);

        KeyframeAnnotation? existing = track.Keyframes.FirstOrDefault(k => k.FrameIndex == frameIndex);
        if (existing != null)
        {
            existing.GeometryJson = keyframe.GeometryJson;
        }
        else
        {
            track.Keyframes.Add(keyframe);
            // Keeps keyframes in frame order. LastGeometryAtOrBefore and RestoreTrackCoreAsync
            // both depend on that order.
            track.Keyframes.Sort((a, b) => a.FrameIndex.CompareTo(b.FrameIndex));
        }
    }

    private async Task DeleteKeyframeCoreAsync(TrackedObject track, int frameIndex)
    {
        await _service.DeleteKeyframeAsync(track.Id, frameIndex);
        track.Keyframes.RemoveAll(k => k.FrameIndex == frameIndex);
    }

    private async Task SetTrackEndCoreAsync(TrackHandle handle, int? endFrame)
    {
        TrackedObject? track = handle.Current;
        if (track == null) return;

        await _service.SetTrackEndAsync(track.Id, endFrame);
        track.EndFrame = endFrame;
    }

    private async Task SetKeyframeOutsideCoreAsync(TrackHandle handle, int frameIndex, bool isOutside)
    {
        TrackedObject? track = handle.Current;
        if (track == null) return;

        await _service.SetKeyframeOutsideAsync(track.Id, frameIndex, isOutside);
        KeyframeAnnotation? keyframe = track.Keyframes.FirstOrDefault(k => k.FrameIndex == frameIndex);
        if (keyframe != null)
            keyframe.IsOutside = isOutside;
    }

    private async Task SetAttributeCoreAsync(TrackHandle handle, int attributeDefinitionId, string? value)
    {
        TrackedObject? track = handle.Current;
        if (track == null) return;

        await _service.SetTrackAttributeAsync(track.Id, attributeDefinitionId, value);

        AttributeValue? existing = track.AttributeValues.FirstOrDefault(v => v.AttributeDefinitionId == attributeDefinitionId);
        // An empty or null value removes the in-memory entry rather than storing an empty string.
        // That matches how GetAttribute reports an unset attribute.
        if (string.IsNullOrEmpty(value))
        {
            if (existing != null) track.AttributeValues.Remove(existing);
        }
        else if (existing != null)
        {
            existing.Value = value;
        }
        else
        {
            track.AttributeValues.Add(new AttributeValue
            { TrackedObjectId = track.Id, AttributeDefinitionId = attributeDefinitionId, Value = value });
        }
    }

    private async Task SetTrackLabelCoreAsync(TrackHandle handle, Label label)
    {
        TrackedObject? track = handle.Current;
        if (track == null) return;

        await _service.SetTrackLabelAsync(track.Id, label.Id);
        track.LabelId = label.Id;
        track.Label = label;
    }

    private async Task ReplaceAllKeyframesCoreAsync(TrackedObject track,
                                                    Dictionary<int, IGeometry> replacements)
    {
        await _service.ReplaceAllKeyframesAsync(track.Id, replacements);
        foreach (KeyframeAnnotation keyframe in track.Keyframes)
        {
            if (replacements.TryGetValue(keyframe.FrameIndex, out IGeometry? geometry))
                keyframe.GeometryJson = GeometryJson.Serialize(geometry);
        }
    }

    // -----------------------------------------------------------------------------------------
    // Handles and the history.
    //
    // A handle is allocated the first time an object passes through the session, and from then on
    // two things stay true: any step that holds it will find whatever object that handle refers to
    // right now, and there is exactly one handle per object the session has handled.
    // -----------------------------------------------------------------------------------------

    private TrackHandle HandleFor(TrackedObject track)
    {
        // The id alone is not enough: after an undo or redo recreates an object, a reload or a
        // stale reference can share an id with a different instance. The reference check makes
        // sure the handle still points at this very object.
        if (_handles.TryGetValue(track.Id, out TrackHandle? handle) && ReferenceEquals(handle.Current, track))
            return handle;

        // Unknown, or left over from a previous instance of the track, so start it fresh.
        handle = new TrackHandle { Current = track };
        _handles[track.Id] = handle;
        return handle;
    }

    /// <summary>
    /// Drops the map entry for the old id before adding the new one, so the map keeps exactly one
    /// handle per live object. A null fresh object leaves the handle pointing at nothing, and steps
    /// holding it then skip their work.
    /// </summary>
    private void Rebind(TrackHandle handle, TrackedObject? fresh)
    {
        if (handle.Current != null)
            _handles.Remove(handle.Current.Id);

        handle.Current = fresh;
        if (fresh != null)
            _handles[fresh.Id] = handle;
    }

    /// <summary>Something to undo. Runs once per undo or redo, never for the edit that produced it.</summary>
    private interface IUndoStep
    {
        string Description { get; }

        Task UndoAsync();

        Task RedoAsync();
    }

    /// <summary>Mutable on purpose: the object has to be rebound when it is recreated.</summary>
    private sealed class TrackHandle
    {
        public TrackedObject? Current { get; set; }
    }

    /// <summary>
    /// One keyframe, as it was when its track was deleted - enough to be recreated afterwards.
    /// </summary>
    private sealed record KeyframeSnapshot(int Frame, string GeometryJson, bool IsOutside);

    private sealed record TrackSnapshot(int LabelId, ShapeType ShapeType, int? EndFrame,
        List<KeyframeSnapshot> Keyframes, Dictionary<int, string?> Attributes)
    {
        public static TrackSnapshot Of(TrackedObject track) => new(
            track.LabelId,
            track.ShapeType,
            track.EndFrame,
            track.Keyframes.Select(k => new KeyframeSnapshot(k.FrameIndex, k.GeometryJson, k.IsOutside)).ToList(),
            track.AttributeValues.ToDictionary(v => v.AttributeDefinitionId, v => v.Value));
    }

    private sealed class CreateTrackStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly int _labelId;
        private readonly ShapeType _shapeType;
        private readonly int _frameIndex;
        private readonly string _geometryJson;

        public CreateTrackStep(AnnotationSession session, TrackHandle handle, int labelId, ShapeType shapeType,
                               int frameIndex, string geometryJson)
        {
            _session = session;
            _handle = handle;
            _labelId = labelId;
            _shapeType = shapeType;
            _frameIndex = frameIndex;
            _geometryJson = geometryJson;
        }

        public string Description => "Create object";

        public Task UndoAsync() => _session.DeleteTrackCoreAsync(_handle);

        /// <summary>
        /// Redo after an undone create makes a new row with a new id. Rebinding the original handle
        /// keeps later steps in history pointed at the recreated object.
        /// </summary>
        public Task RedoAsync() => _session.CreateTrackCoreAsync(_handle, _labelId, _shapeType, _frameIndex,
            GeometryJson.Deserialize(_shapeType, _geometryJson));
    }

    private sealed class DeleteTrackStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly TrackSnapshot _snapshot;

        public DeleteTrackStep(AnnotationSession session, TrackHandle handle, TrackSnapshot snapshot)
        {
            _session = session;
            _handle = handle;
            _snapshot = snapshot;
        }

        public string Description => "Delete object";

        /// <summary>
        /// Undo recreates the object under a fresh database id and rebinds this same handle to it,
        /// so later steps that hold the handle still reach the object.
        /// </summary>
        public Task UndoAsync() => _session.RestoreTrackCoreAsync(_handle, _snapshot);

        public Task RedoAsync() => _session.DeleteTrackCoreAsync(_handle);
    }

    private sealed class UpsertKeyframeStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly ShapeType _shapeType;
        private readonly int _frameIndex;
        private readonly string? _previousGeometryJson;
        private readonly string _geometryJson;

        public UpsertKeyframeStep(AnnotationSession session, TrackHandle handle, ShapeType shapeType,
                                  int frameIndex, string? previousGeometryJson, string geometryJson)
        {
            _session = session;
            _handle = handle;
            _shapeType = shapeType;
            _frameIndex = frameIndex;
            _previousGeometryJson = previousGeometryJson;
            _geometryJson = geometryJson;
        }

        public string Description => _previousGeometryJson == null ? "Add keyframe" : "Move shape";

        /// <summary>
        /// If the object has since been deleted and not restored, the handle is empty and this step
        /// does nothing.
        /// </summary>
        public async Task UndoAsync()
        {
            TrackedObject? track = _handle.Current;
            if (track == null) return;

            if (_previousGeometryJson == null)
                await _session.DeleteKeyframeCoreAsync(track, _frameIndex);
            else
                await _session.UpsertKeyframeCoreAsync(track, _frameIndex,
                    GeometryJson.Deserialize(_shapeType, _previousGeometryJson));
        }

        public async Task RedoAsync()
        {
            TrackedObject? track = _handle.Current;
            if (track == null) return;

            await _session.UpsertKeyframeCoreAsync(track, _frameIndex,
                GeometryJson.Deserialize(_shapeType, _geometryJson));
        }
    }

    private sealed class DeleteKeyframeStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly ShapeType _shapeType;
        private readonly int _frameIndex;
        private readonly string _geometryJson;
        private readonly bool _isOutside;

        public DeleteKeyframeStep(AnnotationSession session, TrackHandle handle, ShapeType shapeType,
                                  int frameIndex, string geometryJson, bool isOutside)
        {
            _session = session;
            _handle = handle;
            _shapeType = shapeType;
            _frameIndex = frameIndex;
            _geometryJson = geometryJson;
            _isOutside = isOutside;
        }

        public string Description => "Delete keyframe";

        public async Task UndoAsync()
        {
            TrackedObject? track = _handle.Current;
            if (track != null)
            {
                await _session.UpsertKeyframeCoreAsync(track, _frameIndex,
                    GeometryJson.Deserialize(_shapeType, _geometryJson));
                if (_isOutside)
                    await _session.SetKeyframeOutsideCoreAsync(_handle, _frameIndex, true);
            }
        }

        public async Task RedoAsync()
        {
            TrackedObject? track = _handle.Current;
            if (track != null)
                await _session.DeleteKeyframeCoreAsync(track, _frameIndex);
        }
    }

    private sealed class SetTrackEndStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly int? _previous;
        private readonly int? _current;

        public SetTrackEndStep(AnnotationSession session, TrackHandle handle, int? previous, int? current)
        {
            _session = session;
            _handle = handle;
            _previous = previous;
            _current = current;
        }

        public string Description => _current != null ? "End object" : "Clear end frame";

        public Task UndoAsync() => _session.SetTrackEndCoreAsync(_handle, _previous);

        public Task RedoAsync() => _session.SetTrackEndCoreAsync(_handle, _current);
    }

    /// <summary>A whole run of edits, taken back and put back as one.</summary>
    private sealed class CompositeStep : IUndoStep
    {
        private readonly IReadOnlyList<IUndoStep> _steps;

        public CompositeStep(string description, IReadOnlyList<IUndoStep> steps)
        {
            Description = description;
            _steps = steps;
        }

        public string Description { get; }

        public async Task UndoAsync()
        {
            // Undone in reverse so that each step finds the state it left behind. For example, in
            // a hide at a frame with no keyframe, the flag is cleared before the keyframe it sits
            // on is deleted.
            for (int i = _steps.Count - 1; i >= 0; i--)
                await _steps[i].UndoAsync();
        }

        public async Task RedoAsync()
        {
            foreach (IUndoStep step in _steps)
                await step.RedoAsync();
        }
    }

    private sealed class SetKeyframeOutsideStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly int _frameIndex;
        private readonly bool _wasOutside;
        private readonly bool _isOutside;

        public SetKeyframeOutsideStep(AnnotationSession session, TrackHandle handle, int frameIndex, bool wasOutside, bool isOutside)
        {
            _session = session;
            _handle = handle;
            _frameIndex = frameIndex;
            _wasOutside = wasOutside;
            _isOutside = isOutside;
        }

        public string Description => _isOutside ? "Hide object from frame" : "Show object again";

        public Task UndoAsync() => _session.SetKeyframeOutsideCoreAsync(_handle, _frameIndex, _wasOutside);

        public Task RedoAsync() => _session.SetKeyframeOutsideCoreAsync(_handle, _frameIndex, _isOutside);
    }

    private sealed class SetAttributeStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly int _attributeDefinitionId;
        private readonly string? _previous;
        private readonly string? _current;

        public SetAttributeStep(AnnotationSession session, TrackHandle handle, int attributeDefinitionId,
                                string? previous, string? current)
        {
            _session = session;
            _handle = handle;
            _attributeDefinitionId = attributeDefinitionId;
            _previous = previous;
            _current = current;
        }

        public string Description => "Change attribute";

        public Task UndoAsync() => _session.SetAttributeCoreAsync(_handle, _attributeDefinitionId, _previous);

        public Task RedoAsync() => _session.SetAttributeCoreAsync(_handle, _attributeDefinitionId, _current);
    }

    private sealed class SetTrackLabelStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly Label _previous;
        private readonly Label _current;

        public SetTrackLabelStep(AnnotationSession session, TrackHandle handle, Label previous, Label current)
        {
            _session = session;
            _handle = handle;
            _previous = previous;
            _current = current;
        }

        public string Description => "Relabel as " + _current.Name;

        public Task UndoAsync() => _session.SetTrackLabelCoreAsync(_handle, _previous);

        public Task RedoAsync() => _session.SetTrackLabelCoreAsync(_handle, _current);
    }

    private sealed class ReplaceAllKeyframesStep : IUndoStep
    {
        private readonly AnnotationSession _session;
        private readonly TrackHandle _handle;
        private readonly ShapeType _shapeType;
        private readonly Dictionary<int, string> _before;
        private readonly Dictionary<int, string> _after;

        public ReplaceAllKeyframesStep(AnnotationSession session, TrackHandle handle, ShapeType shapeType,
                                       Dictionary<int, string> before, Dictionary<int, string> after)
        {
            _session = session;
            _handle = handle;
            _shapeType = shapeType;
            _before = before;
            _after = after;
        }

        public string Description => "Change shape outline";

        public Task UndoAsync() => ApplyAsync(_before);

        public Task RedoAsync() => ApplyAsync(_after);

        private async Task ApplyAsync(Dictionary<int, string> geometryByFrame)
        {
            TrackedObject? track = _handle.Current;
            if (track == null) return;

            var replacements = geometryByFrame.ToDictionary(
                pair => pair.Key,
                pair => GeometryJson.Deserialize(_shapeType, pair.Value));

            await _session.ReplaceAllKeyframesCoreAsync(track, replacements);
        }
    }
}
