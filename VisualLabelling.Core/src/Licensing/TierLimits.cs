using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Licensing;

/// <summary>
/// How much of a project a <see cref="LicenseTier"/> lets you do.
/// </summary>
public sealed record TierLimits(
    int MaxProjects,
    int MaxLabels,
    double MaxAnnotatableSeconds)
{
    public static readonly TierLimits Free = new(
        MaxProjects: 1,
        MaxLabels: 1,
        MaxAnnotatableSeconds: 10);

    /// <summary>No cap.</summary>
    public static readonly TierLimits Pro = new(
        MaxProjects: int.MaxValue,
        MaxLabels: int.MaxValue,
        MaxAnnotatableSeconds: double.PositiveInfinity);

    /// <summary>
    /// Any tier other than Pro falls back to the free limits.
    /// </summary>
    public static TierLimits For(LicenseTier tier) => tier == LicenseTier.Pro ? Pro : Free;

    public bool IsUnlimitedLength => double.IsPositiveInfinity(MaxAnnotatableSeconds);

    /// <summary>
    /// The last frame index that may be annotated, clamped to the video's own end.
    /// Videos without a known frame rate are not capped.
    /// </summary>
    public int MaxAnnotatableFrame(Video video)
    {
        // An empty video (zero frames) still yields index 0, not -1.
        var lastFrame = Math.Max(0, video.FrameCount - 1);
        // An unknown or zero frame rate disables the cap entirely.
        if (IsUnlimitedLength || video.Fps <= 0)
            return lastFrame;
        // Ten seconds at 30 fps gives 300 frames, so the last allowed index is 299, never past the
        // video's last frame.
        return Math.Clamp((int)Math.Floor(MaxAnnotatableSeconds * video.Fps) - 1, 0, lastFrame);
    }

    /// <summary>True when the cap ends before the video does.</summary>
    public bool IsLengthCapped(Video video) =>
        !IsUnlimitedLength && MaxAnnotatableFrame(video) < Math.Max(0, video.FrameCount - 1);
}
