using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.Core.Export;

/// <summary>
/// Pure planning step of the export pipeline. Walks task videos, collects the frames that should be
/// exported (annotated + a controlled background fraction), removes near-duplicates, and assigns each
/// frame to a dataset split. It writes nothing.
/// </summary>
public static class ExportPlanner
{
    /// <param name="participates">Which shape types this export job actually exports; tracks of any
    /// other shape type are ignored.</param>
    public static async Task<ExportPlan> BuildAsync(
        List<Video> videos, List<Label> labels, IAnnotationService annotations,
        Func<Video, int> lastAnnotatableFrame, Func<ShapeType, bool> participates,
        PlanOptions options, CancellationToken ct = default,
        Func<Video, CancellationToken, Task<Dictionary<int, ulong>>>? frameHashes = null)
    {
        // A FrameStride of zero or below is treated as 1, so every frame qualifies and the modulo
        // below never divides by zero.
        int stride = Math.Max(1, options.FrameStride);
        var items = new List<(Video Video, int Frame, List<EffectiveAnnotation> Annotations)>();
        var present = new HashSet<int>();
        var perVideo = new List<(Video Video, HashSet<int> Annotated, int Kept, int EndFrame)>();

        foreach (var video in videos)
        {
            var all = await annotations.GetTracksAsync(video.Id);
            var tracks = all.Where(t => participates(t.ShapeType)).ToList();
            if (tracks.Count == 0) continue;

            // The last usable frame is capped by both the decoded frame count and the caller's
            // annotatable limit; a zero frame count gives 0, not -1.
            var endFrame = Math.Min(Math.Max(0, video.FrameCount - 1), lastAnnotatableFrame(video));
            var annotated = new SortedSet<int>();

            foreach (var t in tracks)
            {
                if (t.Keyframes.Count == 0) continue;
                var start = t.Keyframes[0].FrameIndex;
                // A track with no EndFrame runs to the video's end frame, and an explicit end is
                // still clipped to it.
                var end = Math.Min(t.EndFrame ?? endFrame, endFrame);
                // Only frames on the stride grid (multiples of stride) are collected, counted from
                // frame 0 rather than from the track start.
                for (int f = start; f <= end; f++)
                    if (f % stride == 0) annotated.Add(f);
            }

            var annotatedSet = new HashSet<int>();
            foreach (var frame in annotated)
            {
                ct.ThrowIfCancellationRequested();
                var effective = tracks.Select(t => InterpolationEngine.GetEffective(t, frame)).Where(a => a is not null).Select(a => a!).ToList();
                // A frame in a track's span can still have no effective annotation, so it is left
                // out of both the items and the annotated set.
                if (effective.Count == 0) continue;
                items.Add((video, frame, effective));
                annotatedSet.Add(frame);
                foreach (var ea in effective) present.Add(ea.Track.LabelId);
            }
            // The video is recorded only when it has participating tracks, so background frames
            // never come from videos without any.
            perVideo.Add((video, annotatedSet, annotatedSet.Count, endFrame));  // per-video tuple for the background pass
        }

        // The check runs before dedup and background sampling, so a task with no annotations fails
        // even when background frames could be added.
        if (items.Count == 0) throw new InvalidOperationException("Nothing to export — no annotations match the selected task.");

        // Near-duplicate cleanup. Needs decoded frames (hashes supplied by the caller); callers without the hook skip it.
        if (options.MinFrameDifference > 0 && frameHashes is not null)
        {
            var hashes = new Dictionary<(int, int), ulong>();
            foreach (var (vid, _, _, _) in perVideo)
            {
                ct.ThrowIfCancellationRequested();
                // A later hash for the same video and frame overwrites an earlier one.
                foreach (var (f, h) in await frameHashes(vid, ct)) hashes[(vid.Id, f)] = h;
            }
            items = DuplicateFrameFilter.Keep(items,
                i => i.Video.Id, i => i.Frame,
                i => DuplicateFrameFilter.Signature(i.Annotations, i.Video.Width, i.Video.Height),
                hashes, options.MinFrameDifference, DuplicateFrameFilter.DefaultMinAnnotationShift);
            if (items.Count == 0)
                throw new InvalidOperationException("Every frame was filtered out as a near-duplicate. Lower the similarity threshold.");
            var survivors = items.Select(i => (i.Video.Id, i.Frame)).ToHashSet();
            for (int k = 0; k < perVideo.Count; k++)   // background pass works off the kept set
            {
                var (video, annotatedSet, _, endFrame) = perVideo[k];
                // Only the kept frames count towards the background share; frames dropped as
                // duplicates stay in the annotated set, so none comes back as an empty background frame.
                perVideo[k] = (video, annotatedSet, annotatedSet.Count(f => survivors.Contains((video.Id, f))), endFrame);
            }
        }

        // Background: a fraction of the exported frames, sampled from frames that hold no annotation.
        if (options.BackgroundFraction > 0)
            items.AddRange(PickBackgroundFrames(perVideo, stride, options.BackgroundFraction));

        // Label indices follow the order of the labels list, not label ids; duplicate ids make
        // ToDictionary throw.
        var labelIndexById = labels.Select((l, i) => (l.Id, i)).ToDictionary(p => p.Id, p => p.i);
        var splitOf = DatasetSplitter.Assign(
            items.Select(i => (i.Video.Id, i.Frame, Fps: i.Video.Fps))
                .ToList(),
            options.SplitGranularity, options.ValFraction, options.TestFraction, stride, options.Seed);

        // Every item, background included, was passed to the splitter, so the lookup finds each
        // frame.
        var frames = items.Select(i => new PlannedFrame(i.Video, i.Frame, i.Annotations,
            splitOf[(i.Video.Id, i.Frame)])).ToList();
        return new ExportPlan(frames, labels, labelIndexById, present);
    }

    /// <summary>
    /// ~<paramref name="fraction"/> of each video's kept annotated frame count as empty background
    /// frames, sampled on the stride from frames that are not among the video's annotated frames.
    /// </summary>
    private static List<(Video Video, int Frame, List<EffectiveAnnotation> Annotations)> PickBackgroundFrames(
        List<(Video Video, HashSet<int> Annotated, int Kept, int EndFrame)> perVideo, int stride, double fraction)
    {
        var pick = new List<(Video Video, int Frame, List<EffectiveAnnotation> Annotations)>();
        foreach (var (video, annotated, kept, endFrame) in perVideo)
        {
            // fraction is relative to the kept annotated frame count of the video
            int want = (int)Math.Round(kept * Math.Clamp(fraction, 0, 1));
            // A fraction that rounds to zero, e.g. 0.1 of 4 annotated frames, adds no background
            // for that video.
            if (want == 0) continue;
            var candidates = new List<int>();
            for (int f = 0; f <= endFrame; f += stride) if (!annotated.Contains(f)) candidates.Add(f);
            if (candidates.Count == 0) continue;
            // Example: 40 candidates and want 10 give every = 4, picking candidates 0, 4, 8 … 36;
            // if want exceeds the candidates, every stays 1 and picking stops when the candidates
            // run out.
            double every = Math.Max(1, (double)candidates.Count / want);   // spread evenly, not front-loaded
            int taken = 0;
            for (double i = 0; i < candidates.Count && taken < want; i += every, taken++)
                pick.Add((video, candidates[(int)i], new List<EffectiveAnnotation>()));
        }
        return pick;
    }
}
