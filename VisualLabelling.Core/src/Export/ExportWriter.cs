using System.Runtime.InteropServices;
using FFMpegCore;
using FFMpegCore.Pipes;
using VisualLabelling.Core.Media;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>Writes frame images, YOLO label files and the dataset yaml for an export.</summary>
public static class ExportWriter
{
    /// <summary>Subset directory name for a split.</summary>
    public static string SplitDirectory(DatasetSplit split) => split switch
    {
        DatasetSplit.Val => "val",
        DatasetSplit.Test => "test",
        _ => "train",
    };

    /// <summary>Base name shared by a frame's image and label file.</summary>
    public static string Stem(Video video, int frame) =>
        $"{Sanitize(video.DisplayName)}_{video.Id:D3}_{frame:D6}";

    /// <summary>
    /// Writes one frame's image, returning the extension actually used (original frames
    /// keep their source type; video media falls back to jpg).
    /// </summary>
    public static async Task<string> WriteFrameAsync(
        string projectFolder, Video video, int frame, string outputDirectory, string stem, CancellationToken ct)
    {
        // An image sequence without a frames folder falls through to extraction from the media
        // file.
        if (video.MediaKind == MediaKind.ImageSequence && video.FramesRelativePath is not null)
        {
            var framesDirectory = Path.Combine(projectFolder, video.FramesRelativePath);
            var source = FindOriginalFrame(framesDirectory, frame)
                ?? throw new InvalidOperationException($"Frame {frame} is missing from the image folder for '{video.DisplayName}'.");

            // The extension is lowercased so the stem's image name does not depend on the source's
            // casing, e.g. "000042.PNG" becomes "stem.png".
            var extension = Path.GetExtension(source).ToLowerInvariant();
            var destination = Path.Combine(outputDirectory, stem + extension);
            // Overwriting lets a rerun into the same export folder replace earlier images.
            await Task.Run(() => File.Copy(source, destination, overwrite: true), ct);
            return extension;
        }
        else
        {
            var mediaPath = Path.Combine(projectFolder, video.MediaRelativePath);
            var destination = Path.Combine(outputDirectory, stem + ".jpg");
            await ExtractFrameAsync(mediaPath, destination, frame, video.Fps, ct);
            return ".jpg";
        }
    }

    private static string? FindOriginalFrame(string framesDirectory, int frame)
    {
        foreach (var extension in ImageSequence.SupportedExtensions)
        {
            // Original frames are named by their 0-based index padded to six digits, e.g. frame 42
            // is "000042.png"; the first supported extension found wins.
            var candidate = Path.Combine(framesDirectory, $"{frame:D6}{extension}");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Extracts the given 0-based frame as a JPEG. ffmpeg seeks to the midpoint between
    /// the previous frame and this one (so a quantized timestamp decodes to that source
    /// frame) and emits a single image.
    /// </summary>
    public static async Task ExtractFrameAsync(
        string mediaPath, string imagePath, int frame, double fps, CancellationToken ct)
    {
        // Frame f covers [f, f+1) / fps. An input seek decodes and drops every frame that starts
        // before the seek point, so seeking half a frame before f keeps frame f as the first one.
        var timestampSeconds = Math.Max(0.0, (frame - 0.5) / fps);

        // The seek is placed on the input, so ffmpeg seeks before decoding; "-q:v 2" sets high
        // JPEG quality for the single emitted frame.
        var success = await FFMpegArguments
            .FromFileInput(mediaPath, verifyExists: true,
                o => o.Seek(TimeSpan.FromSeconds(timestampSeconds)))
            .OutputToFile(imagePath, overwrite: true,
                o => o.WithFrameOutputCount(1).WithCustomArgument("-q:v 2"))
            .CancellableThrough(ct)
            .ProcessAsynchronously();

        // ProcessAsynchronously can report success without writing a file, so the output's
        // existence is checked as well; either failure throws rather than leaving a frame without
        // an image.
        if (!success || !File.Exists(imagePath))
            throw new InvalidOperationException(
                $"ffmpeg failed to extract frame at {timestampSeconds:0.###}s from '{mediaPath}'.");
    }

    /// <summary>Writes one frame's label file (empty for a background frame).</summary>
    public static Task WriteLabelFileAsync(
        string labelsDirectory, string stem, IReadOnlyCollection<string> lines, CancellationToken ct) =>
        File.WriteAllTextAsync(Path.Combine(labelsDirectory, stem + ".txt"),
            lines.Count == 0 ? "" : string.Join("\n", lines) + "\n", ct);

    /// <summary>
    /// Writes the Ultralytics data.yaml: the split image folders, the pose keypoint shape and flip
    /// order when a schema is given, and the class names in class-id order (names last, the block
    /// YoloLabelParser reads back).
    /// </summary>
    public static Task WriteDataYamlAsync(
        string outputDirectory, IEnumerable<string> splits, IEnumerable<string> names,
        KeypointSchema? pose, CancellationToken ct)
    {
        var yaml = new System.Text.StringBuilder();
        yaml.Append("path: ").Append(outputDirectory).Append('\n');
        foreach (var split in splits)
            yaml.Append(split).Append(": images/").Append(split).Append('\n');
        if (pose is not null)
        {
            yaml.Append("kpt_shape: [").Append(pose.Keypoints.Count).Append(", 3]\n");
            if (pose.FlipIdx is { } flip)
                yaml.Append("flip_idx: [").Append(string.Join(", ", flip)).Append("]\n");
        }
        yaml.Append("names:\n");
        foreach (var (name, id) in names.Select((n, i) => (n, i)))
            yaml.Append("  ").Append(id).Append(": ").Append(name).Append('\n');
        return File.WriteAllTextAsync(Path.Combine(outputDirectory, "data.yaml"), yaml.ToString(), ct);
    }

    /// <summary>Makes a string safe to use as part of a filename.</summary>
    public static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            builder.Append(invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c);

        // Trimming the underscores stops a name made only of spaces or invalid characters from
        // becoming "___"; an empty result falls back to "export", so a stem never starts with a
        // bare separator.
        var result = builder.ToString().Trim('_');
        return result.Length == 0 ? "export" : result;
    }
}
