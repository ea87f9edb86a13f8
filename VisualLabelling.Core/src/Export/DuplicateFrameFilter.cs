using VisualLabelling.Core.Media;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.Core.Export;

/// <summary>Drops near-duplicate frames so training data covers distinct scenes.
/// Within each video, in frame order, a frame is compared with the previously kept frame using a
/// 64-bit perceptual hash (<see cref="FrameHasher"/>) and an annotation signature. The later frame
/// is dropped when the hash distance is below the threshold AND no shape was added, removed or moved
/// far. Frames with a keyframe are never dropped, and frames without a cached hash are always kept.</summary>
public static class DuplicateFrameFilter
{
    /// <summary>
    /// Two percent of the frame, e.g. about 38 pixels across a 1920-wide frame.
    /// </summary>
    public const double DefaultMinAnnotationShift = 0.02;

    public static FrameSignature Signature(IEnumerable<EffectiveAnnotation> annotations, int width, int height)
    {
        var shapes = new List<(int TrackId, double CentreX, double CentreY, double W, double H)>();
        bool hasKeyframe = false;
        // Clamping to 1 avoids dividing by zero, so a zero width or height still yields finite
        // fractions.
        double w = Math.Max(1, width), h = Math.Max(1, height);
        foreach (var e in annotations)
        {
            hasKeyframe |= e.IsKeyframe;
            var box = YoloFormatter.AabbOf(e.Geometry);
            // Geometry without a box adds no shape, but its keyframe flag still counts.
            if (box == null) continue;
            // Stores centre and size as fractions of the frame, e.g. a 100-wide box at x=50 in a
            // 1000-wide frame gives centre 0.1, width 0.1.
            shapes.Add((e.Track.Id,
                (box.X + box.W / 2) / w,
                (box.Y + box.H / 2) / h,
                box.W / w,
                box.H / h));
        }
        // Sorting by track id lets AnnotationsMoved pair shapes by index; two shapes on one track
        // keep their insertion order.
        shapes.Sort((a, b) => a.TrackId.CompareTo(b.TrackId));
        return new FrameSignature(hasKeyframe, shapes);
    }

    /// <param name="frames">Frames in any order; the result keeps their original order.</param>
    /// <param name="videoIdOf">Extractor-cache video id of a frame.</param>
    /// <param name="frameOf">Extracted frame number of a frame.</param>
    /// <param name="signatureOf">Annotation signature of a frame (empty for background frames).</param>
    /// <param name="hashes">Perceptual hash per (video id, frame) — from the extractor cache.</param>
    /// <param name="minDifferentBits">Keep the frame only if its hash is at least this many bits
    /// away from the previously kept frame's; 0 or less keeps every frame.</param>
    /// <param name="minAnnotationShift">Minimum per-shape centre or size change (fraction of the
    /// frame) that counts as moved; a moved shape keeps the frame even when the scene is otherwise
    /// identical.</param>
    public static List<T> Keep<T>(IEnumerable<T> frames, Func<T, int> videoIdOf, Func<T, int> frameOf,
        Func<T, FrameSignature> signatureOf, IReadOnlyDictionary<(int VideoId, int Frame), ulong> hashes,
        int minDifferentBits, double minAnnotationShift = DefaultMinAnnotationShift)
    {
        var list = frames.ToList();
        if (minDifferentBits <= 0) return list;

        var keptKeys = new HashSet<(int VideoId, int Frame)>();

        // Hash and signature of the most recently kept frame, per video.
        var previousPerVideo = new Dictionary<int, (ulong Hash, FrameSignature Signature)>();

        // Compares in frame order within each video, whatever order the input has; the original
        // order is restored at the end.
        foreach (var f in list.OrderBy(videoIdOf).ThenBy(frameOf))
        {
            int v = videoIdOf(f);
            var key = (v, frameOf(f));
            // A frame with no cached hash cannot be compared, so it is always kept and never
            // becomes the reference for later frames of its video.
            if (!hashes.TryGetValue(key, out ulong hash)) { keptKeys.Add(key); continue; }   // no cached hash

            var signature = signatureOf(f);
            // A frame is dropped only when all four hold; the first frame of each video has no
            // previous entry and is always kept.
            if (previousPerVideo.TryGetValue(v, out var prev)
                && FrameHasher.Distance(prev.Hash, hash) < minDifferentBits
                && !signature.HasKeyframe
                && !AnnotationsMoved(prev.Signature, signature, minAnnotationShift)) continue;   // near-duplicate of the last kept frame

            // Only kept frames become the reference, so a slow drift is measured against the last
            // kept frame, not against each dropped one.
            previousPerVideo[v] = (hash, signature);
            keptKeys.Add(key);
        }

        // Frames sharing a (video, frame) key are kept or dropped together.
        return list.Where(f => keptKeys.Contains((videoIdOf(f), frameOf(f)))).ToList();
    }

    /// <summary>True when any shape moved its centre or changed its size by at least the threshold,
    /// or the set of annotated shapes (by track) differs.</summary>
    private static bool AnnotationsMoved(FrameSignature previous, FrameSignature current, double threshold)
    {
        // A different shape count means a shape was added or removed.
        if (previous.Shapes.Count != current.Shapes.Count) return true;
        for (int i = 0; i < current.Shapes.Count; i++)
        {
            var (trackA, cxA, cyA, wA, hA) = previous.Shapes[i];
            var (trackB, cxB, cyB, wB, hB) = current.Shapes[i];
            if (trackA != trackB) return true;
            if (Math.Abs(cxA - cxB) >= threshold || Math.Abs(cyA - cyB) >= threshold) return true;
            if (Math.Abs(wA - wB) >= threshold || Math.Abs(hA - hB) >= threshold) return true;
        }
        return false;
    }
}
