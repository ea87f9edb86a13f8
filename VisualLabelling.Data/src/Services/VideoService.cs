using System.Collections.Generic;
using System.IO;
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Media;
using VisualLabelling.Core.Models;
using FFMpegCore;

namespace VisualLabelling.Data.Services;

/// <summary>
/// Imports videos and image folders into the current project's media folder, records them as Video
/// rows, and removes rows together with their files.
/// </summary>
public sealed class VideoService : IVideoService
{
    private readonly ProjectManager projects;
    private readonly VideoProber prober;

    // VP9-in-WebM proxy at CRF 24 with no bitrate cap. A proxy only has to
    // look right on screen; fidelity lives on the original.
    private const string ProxyExtension = ".webm";
    private const string ProxyEncoderArguments =
        "-c:v libvpx-vp9 -crf 24 -b:v 0 -deadline realtime -cpu-used 5 -row-mt 1 " +
        "-fps_mode cfr -pix_fmt yuv420p -an";

    public VideoService(ProjectManager projects, VideoProber prober)
    {
        this.projects = projects;
        this.prober = prober;
    }

    public async Task<List<Video>> GetVideosAsync()
    {
        // Each call opens and disposes its own context, so returned entities are detached from any
        // tracking.
        await using LabellingDbContext db = projects.CreateContext();
        // Ordering by Id returns media in import order.
        return await db.Videos.OrderBy(v => v.Id).ToListAsync();
    }

    public async Task<Video?> GetVideoAsync(int videoId)
    {
        await using LabellingDbContext db = projects.CreateContext();
        return await db.Videos.FirstOrDefaultAsync(v => v.Id == videoId);
    }

    public async Task<Video> ImportAsync(
        string filePath,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // All imports require an open project, because every path is resolved against its folder.
        ProjectInfo project = projects.Current ?? throw new InvalidOperationException("No project is open.");

        progress?.Report("Reading video metadata…");
        VideoProbeResult probe = await prober.ProbeAsync(filePath, ct);

        string stem = Path.GetFileNameWithoutExtension(filePath);
        // The first 8 hex characters of a fresh GUID go into every file and folder name this
        // import creates, tying the media, the thumbnail and the frames together.
        string uniqueId = Guid.NewGuid().ToString("N")[..8];

        string mediaRelative;
        // This flag is taken from the source probe before the proxy branch replaces probe, so it
        // still records that the source needed a proxy.
        bool isProxied = probe.NeedsProxy;

        if (probe.NeedsProxy)
        {
            // This container is a permanent project resource, so unlike the
            // temporary working files it must be a genuine constant-frame-rate
            // recording — never segment-copied.
            progress?.Report(probe.IsVfr
                ? "Variable frame rate detected — creating constant-rate proxy…"
                : $"Codec '{probe.Codec}' is not playable in the editor — creating H.264 proxy…");

            mediaRelative = Path.Combine("media", $"{stem}.{uniqueId}.proxy{ProxyExtension}");
            string proxyFull = Path.Combine(project.FolderPath, mediaRelative);

            await FFMpegArguments
                .FromFileInput(filePath)
                .OutputToFile(proxyFull, overwrite: true, options => options
                    .WithCustomArgument(ProxyEncoderArguments))
                .CancellableThrough(ct)
                .ProcessAsynchronously();

            // Everything downstream describes the picture as the editor will
            // actually decode it.
            probe = await prober.ProbeAsync(proxyFull, ct);
        }
        else
        {
            progress?.Report("Copying video into project…");

            // Guid-suffixed rather than a bare stem.mp4, so copies of the same
            // file imported twice cannot overwrite each other.
            mediaRelative = Path.Combine("media", stem + "." + uniqueId + Path.GetExtension(filePath));
            // Without overwrite, File.Copy throws if the destination exists. The GUID suffix is
            // what keeps that from happening in normal use.
            await Task.Run(
                () => File.Copy(filePath, Path.Combine(project.FolderPath, mediaRelative)),
                ct);
        }

        progress?.Report("Creating thumbnail…");
        string? thumbRelative = Path.Combine("media", stem + "." + uniqueId + ".thumb.jpg");
        string mediaFull = Path.Combine(project.FolderPath, mediaRelative);

        // Half a second in, or the midpoint of very short clips.
        try
        {
            string videoPath = mediaFull;
            string thumbnailPath = Path.Combine(project.FolderPath, thumbRelative);
            // Capture time is the smaller of 0.5 s and half the duration, so a 3 s clip is
            // captured at 0.5 s and a 0.6 s clip at 0.3 s. When a proxy was built, the duration
            // comes from the proxy's probe, not the source's.
            TimeSpan? captureAt = TimeSpan.FromSeconds(Math.Min(0.5, probe.DurationSeconds / 2));
            await FFMpeg.SnapshotAsync(
                input: videoPath,
                output: thumbnailPath,
                captureTime: captureAt);
        }
        catch (Exception)
        {
            // A thumbnail failure is not fatal. The import continues and the row stores a null
            // thumbnail path, which DeleteAsync skips.
            thumbRelative = null;
        }

        Video video = new()
        {
            ProjectId = project.ProjectId,
            DisplayName = stem,
            OriginalPath = Path.GetFullPath(filePath),
            MediaRelativePath = mediaRelative,
            IsProxied = isProxied,
            Fps = probe.Fps,
            FrameCount = probe.FrameCount,
            Width = probe.Width,
            Height = probe.Height,
            DurationSeconds = probe.DurationSeconds,
            Codec = probe.Codec,
            IsVfrSource = probe.IsVfr,
            ThumbnailRelativePath = thumbRelative
        };

        await using LabellingDbContext db = projects.CreateContext();
        db.Videos.Add(video);
        await db.SaveChangesAsync(ct);
        progress?.Report("Done.");
        return video;
    }

    public async Task<Video> ImportImageFolderAsync(
        string folderPath,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        ProjectInfo project = projects.Current ?? throw new InvalidOperationException("No project is open.");

        progress?.Report("Listing images…");
        List<string> sources = ImageSequence.ListImages(folderPath);

        progress?.Report($"Checking {sources.Count} images…");
        (int expectWidth, int expectHeight) = await prober.ProbeImageAsync(sources[0], ct);

        // Every concat input must be the same size as the first, or ffmpeg
        // aborts mid-way with an opaque "Invalid data found" — which is what
        // happens with camera bursts, where a portrait shot sits among landscape
        // ones. Catch it here, where the message can say which file is odd.
        for (int i = 1; i < sources.Count; i++)
        {
            // Cancellation is checked per image because probing a large folder can take a long
            // time.
            ct.ThrowIfCancellationRequested();
            (int w, int h) = await prober.ProbeImageAsync(sources[i], ct);
            if (w != expectWidth || h != expectHeight)
            {
                throw new InvalidOperationException(
                    $"'{Path.GetFileName(sources[i])}' is {w}×{h} but '{Path.GetFileName(sources[0])}' is " +
                    $"{expectWidth}×{expectHeight}. Every image in the folder must be the same size.");
            }
        }

        // Trailing separators are trimmed first, because a path such as "shots\" would otherwise
        // give an empty directory name.
        string stem = new DirectoryInfo(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
        if (string.IsNullOrWhiteSpace(stem))
        {
            // This fallback name is used whenever the folder name is blank or whitespace.
            stem = "images";
        }

        string uniqueId = Guid.NewGuid().ToString("N")[..8];

        // A directory is project content (like media/), not a working file — the
        // sequence's content is held only by this list, so it must live under the
        // project and may never reference the source folder.
        string framesRelative = Path.Combine("media", $"{stem}.{uniqueId}.frames");
        string framesFull = Path.Combine(project.FolderPath, framesRelative);
        // The directory is created before any copy, so the copy loop can write into it. Cancelling
        // partway through leaves the images already copied in it.
        Directory.CreateDirectory(framesFull);

        List<string> ordered = new(sources.Count);
        for (int i = 0; i < sources.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported on every 25th image only, giving 1/N, 26/N, 51/N and so on,
            // which avoids flooding the UI on large folders.
            if (i % 25 == 0)
            {
                progress?.Report($"Copying images… {i + 1}/{sources.Count}");
            }

            // Destination names come from the list index, not the source name, so index 42 of a
            // ".JPG" source becomes "000042.jpg". Six digits keep the order correct up to 999,999
            // images.
            string destination = Path.Combine(framesFull, $"{i:D6}{Path.GetExtension(sources[i]).ToLowerInvariant()}");
            await Task.Run(() => File.Copy(sources[i], destination, overwrite: true), ct);
            ordered.Add(destination);
        }

        progress?.Report("Building a playable proxy…");

        // Zero-padded names keep the default list order identical to the natural
        // one, so ffmpeg's concat demuxer cannot reorder them.
        string mediaRelative = Path.Combine("media", $"{stem}.{uniqueId}.proxy{ProxyExtension}");
        string mediaFull = Path.Combine(project.FolderPath, mediaRelative);

        string listPath = Path.Combine(framesFull, "frames.ffconcat");
        await ImageSequence.WriteConcatListAsync(listPath, ordered, 25d, ct);

        bool built = await FFMpegArguments
            .FromFileInput(listPath, verifyExists: false, options => options
                .WithCustomArgument("-f concat -safe 0"))
            .OutputToFile(mediaFull, overwrite: true, options => options
                // -r before the encoder forces a constant 25 fps output;
                // -fps_mode cfr names the same property for newer ffmpeg.
                .WithCustomArgument(
                    $"-r {25d.ToString(System.Globalization.CultureInfo.InvariantCulture)} {ProxyEncoderArguments}"))
            .CancellableThrough(ct)
            .ProcessAsynchronously();

        // Both the ffmpeg result and the output file are checked. Either one failing aborts the
        // import before a row is written, leaving the copied frames directory in place.
        if (!built || !File.Exists(mediaFull))
        {
            throw new InvalidOperationException("ffmpeg could not build a playable proxy from these images.");
        }

        // The list is a one-off primitive for this encode, not a project
        // resource — the proxy is what persists.
        File.Delete(listPath);

        VideoProbeResult probe = await prober.ProbeAsync(mediaFull, ct);

        progress?.Report("Creating thumbnail…");

        // Frame 0. If this fails it is non-fatal.
        string? thumbRelative = Path.Combine("media", $"{stem}.{uniqueId}.thumb.jpg");
        try
        {
            await FFMpeg.SnapshotAsync(
                input: mediaFull,
                output: Path.Combine(project.FolderPath, thumbRelative),
                captureTime: TimeSpan.Zero);
        }
        catch (Exception)
        {
            // This is the same non-fatal handling as the video import: a null path means no
            // thumbnail file exists.
            thumbRelative = null;
        }

        // Duration and rate are the folder's nominal figures, so the renderer's
        // frame arithmetic and the grid's ruler stay in whole labelling frames.
        Video video = new()
        {
            ProjectId = project.ProjectId,
            DisplayName = stem,
            OriginalPath = Path.GetFullPath(folderPath),
            MediaKind = MediaKind.ImageSequence,
            MediaRelativePath = mediaRelative,
            FramesRelativePath = framesRelative,
            IsProxied = true,
            Fps = 25d,
            FrameCount = sources.Count,
            Width = expectWidth,
            Height = expectHeight,
            DurationSeconds = sources.Count / 25d,
            Codec = probe.Codec,
            IsVfrSource = false,
            ThumbnailRelativePath = thumbRelative
        };

        await using LabellingDbContext db = projects.CreateContext();
        db.Videos.Add(video);
        await db.SaveChangesAsync(ct);
        progress?.Report("Done.");
        return video;
    }

    public async Task DeleteAsync(int videoId)
    {
        ProjectInfo project = projects.Current ?? throw new InvalidOperationException("No project is open.");

        await using LabellingDbContext db = projects.CreateContext();
        Video? video = await db.Videos.FirstOrDefaultAsync(v => v.Id == videoId);
        if (video is null)
        {
            // An unknown id is a silent no-op rather than an error.
            return;
        }

        db.Videos.Remove(video);
        // The row is committed before any file is touched, so files are only removed once the
        // database no longer refers to them. If a delete below throws, the row is already gone.
        await db.SaveChangesAsync();

        // Media file, thumbnail and frame directory are all plain project
        // files, so they can be swept directly; leaving any behind would orphan
        // what the Video row no longer points at.
        foreach (string? relative in new[] { video.MediaRelativePath, video.ThumbnailRelativePath })
        {
            // Image sequences and failed thumbnails can store null here, so nulls are skipped.
            if (relative is not null)
            {
                string full = Path.Combine(project.FolderPath, relative);
                // Files already missing are ignored, so deleting after a manual cleanup still
                // succeeds.
                if (File.Exists(full))
                {
                    File.Delete(full);
                }
            }
        }

        if (video.FramesRelativePath is { } framesRelative)
        {
            string framesFull = Path.Combine(project.FolderPath, framesRelative);
            if (Directory.Exists(framesFull))
            {
                Directory.Delete(framesFull, recursive: true);
            }
        }
    }
}
