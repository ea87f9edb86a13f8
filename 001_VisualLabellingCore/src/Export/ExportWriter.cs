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
            // Original frames are named by their 1-based index padded to six digits, e.g. frame 42
            // is "000042.png"; the first supported extension found wins.
            var candidate = Path.Combine(framesDirectory, $"{frame:D6}{extension}");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Extracts the given 1-based frame as a JPEG. ffmpeg seeks to the middle of the
    /// frame's interval (so a quantized timestamp decodes to that source frame) and
    /// emits a single image.
    /// </summary>
    public static async Task ExtractFrameAsync(
        string mediaPath, string imagePath, int frame, double fps, CancellationToken ct)
    {
        // Frame f (0-based f = frame - 1) covers [f, f+1) / fps; seek to its middle.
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
