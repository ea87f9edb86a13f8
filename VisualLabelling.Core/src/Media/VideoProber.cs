/*
 * Reads a media file's primary video stream with FFProbe, using the ffmpeg binaries from the
 * injected locator. ProbeAsync picks a frame rate, flags variable frame rate, derives a frame
 * count from the duration and decides whether playback needs a proxy. ProbeImageAsync returns only
 * the size of a still. Both throw InvalidOperationException when the stream or a required value is
 * missing.
 */
using FFMpegCore;
using VisualLabelling.Core.Abstractions;

namespace VisualLabelling.Core.Media;

/// <summary>Metadata we actually need to keep frame numbers stable.</summary>
public sealed record VideoProbeResult(
    double Fps,
    int FrameCount,
    int Width,
    int Height,
    double DurationSeconds,
    string Codec,
    bool IsVfr,
    bool NeedsProxy);

public sealed class VideoProber
{
    private readonly IFfmpegLocator ffmpeg;
    public VideoProber(IFfmpegLocator ffmpeg) => this.ffmpeg = ffmpeg;

    /// <summary>
    /// Extensions and codecs that play directly, without a proxy. Fixed, not probed.
    /// </summary>
    private static readonly HashSet<string> PlayableExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".m4v", ".webm" };

    private static readonly HashSet<string> PlayableCodecs = new(StringComparer.OrdinalIgnoreCase)
    { "h264", "vp8", "vp9", "av1" };

    /// <summary>
    /// Both the extension and the codec must be in the fixed sets, ignoring case. A null codec
    /// becomes an empty string, which matches neither set, so that file is never playable.
    /// </summary>
    public static bool IsDirectlyPlayable(string filePath, string? codecName) =>
        PlayableExtensions.Contains(Path.GetExtension(filePath))
        && PlayableCodecs.Contains(codecName ?? "");

    /// <summary>Width/height of an image (the 'video' may be a single still).</summary>
    public async Task<(int width, int height)> ProbeImageAsync(string filePath, CancellationToken ct = default)
    {
        var options = new FFOptions { BinaryFolder = ffmpeg.BinaryDirectory };
        var info = await FFProbe.AnalyseAsync(filePath, options, ct);
        var stream = info.PrimaryVideoStream
            ?? throw new InvalidOperationException($"'{Path.GetFileName(filePath)}' is not a readable image.");
        if (stream.Width <= 0 || stream.Height <= 0)
            throw new InvalidOperationException($"Could not read the size of '{Path.GetFileName(filePath)}'.");
        return (stream.Width, stream.Height);
    }

    public async Task<VideoProbeResult> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        var options = new FFOptions { BinaryFolder = ffmpeg.BinaryDirectory };
        var info = await FFProbe.AnalyseAsync(filePath, options, ct);
        var stream = info.PrimaryVideoStream
            ?? throw new InvalidOperationException($"No video stream found in '{filePath}'.");

        var avg = stream.AvgFrameRate;
        var rate = stream.FrameRate;
        // The average rate is preferred. The stream's reported rate is used only when the average
        // is zero or less.
        var fps = avg > 0 ? avg : rate;

        // Reached only when both rates are zero or less.
        if (fps <= 0)
            throw new InvalidOperationException($"Could not determine frame rate of '{filePath}'.");

        // they disagree when timestamped VFR
        var isVfr = avg > 0 && rate > 0 && Math.Abs(avg - rate) / rate > 0.01;

        var durationSeconds = info.Duration.TotalSeconds;
        // The stream duration is used only when the container reports zero or less.
        if (durationSeconds <= 0) durationSeconds = stream.Duration.TotalSeconds;
        // For example, 10.01 s at 29.97 fps gives 299.9997, which rounds to 300 frames.
        var frameCount = (int)Math.Round(durationSeconds * fps);

        var direct = IsDirectlyPlayable(filePath, stream.CodecName);
        // VFR: even a directly playable video needs a CFR proxy, or frame numbers drift.
        return new VideoProbeResult(fps, frameCount, stream.Width, stream.Height, durationSeconds,
            stream.CodecName ?? "unknown", isVfr, NeedsProxy: !direct || isVfr);
    }
}
