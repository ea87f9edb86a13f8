using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Services;

public sealed record EffectiveAnnotation(TrackedObject Track, IGeometry Geometry, bool IsKeyframe);

public static class InterpolationEngine
{
    /// <summary>
    /// Returns null when the track has no keyframes, when the frame is before its first keyframe or
    /// after EndFrame, or when the governing keyframe is marked outside. Keyframes are assumed
    /// sorted by FrameIndex, since the bracketing search relies on that order.
    /// </summary>
    public static EffectiveAnnotation? GetEffective(TrackedObject track, int frameIndex)
    {
        var keyframes = track.Keyframes;
        if (keyframes.Count == 0) return null;
        if (frameIndex < keyframes[0].FrameIndex) return null;
        if (track.EndFrame is { } end && frameIndex > end) return null;

        // Past the last keyframe the last shape is held, not extrapolated, and is reported as a
        // non-keyframe.
        if (frameIndex > keyframes[^1].FrameIndex)
        {
            var last = keyframes[^1];
            return last.IsOutside ? null : new EffectiveAnnotation(track, Parse(track, last), false);
        }

        var (before, after) = FindBracketing(keyframes, frameIndex);
        if (before.FrameIndex == frameIndex) return before.IsOutside ? null : new(track, Parse(track, before), true);
        if (after.FrameIndex == frameIndex) return after.IsOutside ? null : new(track, Parse(track, after), true);

        // An outside keyframe hides every frame up to the next keyframe, so nothing is drawn
        // across the gap.
        if (before.IsOutside) return null;

        // The guards above make before strictly earlier than after, so the divisor is never zero.
        // Keyframes at 10 and 20 give frame 15 a t of 0.5.
        var t = (double)(frameIndex - before.FrameIndex) / (after.FrameIndex - before.FrameIndex);
        var geometry = Lerp(Parse(track, before), Parse(track, after), t);
        return new EffectiveAnnotation(track, geometry, false);
    }

    /// <summary>
    /// Binary search that ends with lo at the last keyframe at or before the frame and hi directly
    /// after it. When the frame sits exactly on lo, both halves of the result are that keyframe.
    /// </summary>
    private static (KeyframeAnnotation Before, KeyframeAnnotation After) FindBracketing(
        List<KeyframeAnnotation> keyframes, int frameIndex)
    {
        var lo = 0;
        var hi = keyframes.Count - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (keyframes[mid].FrameIndex <= frameIndex) lo = mid;
            else hi = mid;
        }

        return lo == hi || keyframes[lo].FrameIndex == frameIndex
            ? (keyframes[lo], keyframes[lo])
            : (keyframes[lo], keyframes[hi]);
    }

    private static IGeometry Parse(TrackedObject track, KeyframeAnnotation keyframe) =>
        GeometryJson.Deserialize(track.ShapeType, keyframe.GeometryJson);

    /// <summary>
    /// Polygons or keypoint sets whose point counts differ are not blended; the start shape is
    /// copied unchanged until the next keyframe.
    /// </summary>
    public static IGeometry Lerp(IGeometry from, IGeometry to, double t)
    {
        return (from, to) switch
        {
            (BoxGeometry a, BoxGeometry b) => new BoxGeometry
            {
                X = Lerp(a.X, b.X, t),
                Y = Lerp(a.Y, b.Y, t),
                W = Lerp(a.W, b.W, t),
                H = Lerp(a.H, b.H, t)
            },
            (PolygonGeometry a, PolygonGeometry b) when a.Points.Count == b.Points.Count => new PolygonGeometry
            {
                Points = a.Points.Zip(b.Points, (p, q) => new PointD(Lerp(p.X, q.X, t), Lerp(p.Y, q.Y, t))).ToList()
            },
            (PolygonGeometry a, PolygonGeometry) => a.Clone(),
            (KeypointsGeometry a, KeypointsGeometry b) when a.Points.Count == b.Points.Count => new KeypointsGeometry
            {
                Points = a.Points.Zip(b.Points, (p, q) => new Keypoint(Lerp(p.X, q.X, t), Lerp(p.Y, q.Y, t), p.V)).ToList()
            },
            (KeypointsGeometry a, KeypointsGeometry) => a.Clone(),
            _ => throw new InvalidOperationException($"Cannot interpolate between {from.GetType().Name} and {to.GetType().Name}.")
        };
    }

    /// <summary>
    /// t is 0 at the start and 1 at the end, so t = 0.25 moves a from 100 toward 200 and gives 125.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
