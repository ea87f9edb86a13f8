/*
 * Imports YOLO label folders into a project video. Preview scans the folder without writing
 * anything: it gathers class ids from up to 500 files, and class names from a data.yaml in the
 * label folder or up to two folders above it. ImportYoloAsync then reads every label file in name
 * order and takes the frame number from each filename. It parses the shapes with YoloLabelParser
 * and creates one single-frame track per mapped shape. Files and shapes that cannot be placed are
 * counted and turned into warnings instead of stopping the import.
 */
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Import;

public sealed class AnnotationImportService(
    IVideoService videos,
    IAnnotationService annotations,
    ILicenseService license)
{
    /// Reads the label folder without touching the database, so the dialog can show what it's
    /// about to import. Only the first 500 label files are sampled for class ids.
    public static ImportPreview Preview(string labelsDirectory)
    {
        if (!Directory.Exists(labelsDirectory))
        {
            // A missing folder gives an empty preview, whereas ImportYoloAsync throws for the same
            // case.
            return new ImportPreview([], [], 0);
        }

        var files = Directory.GetFiles(labelsDirectory, "*.txt", SearchOption.AllDirectories);

        var classes = new SortedSet<int>();
        foreach (var file in files.Take(500))
        {
            foreach (var line in File.ReadLines(file))
            {
                var span = line.AsSpan().Trim();
                if (span.IsEmpty)
                {
                    continue;
                }

                // The id must be followed by a space, so a line holding only a number, or one
                // separated by tabs, adds no class.
                var firstSpace = span.IndexOf(' ');
                if (firstSpace > 0 && int.TryParse(span[..firstSpace], out var id))
                {
                    // The sorted set keeps ids unique and ascending: lines starting 3, 0, 3 give
                    // [0, 3].
                    classes.Add(id);
                }
            }
        }

        var names = new List<string>();
        var dir = new DirectoryInfo(labelsDirectory);
        // Stops at the first data.yaml that yields any names, after two parents, or when the
        // filesystem root is passed.
        for (var i = 0; i < 3 && dir != null && names.Count == 0; i++, dir = dir.Parent)
        {
            names = YoloLabelParser.ReadDataYamlNames(Path.Combine(dir.FullName, "data.yaml"));
        }

        return new ImportPreview(classes.ToList(), names, files.Length);
    }

    /// Imports annotations into an existing project video. Each shape becomes a track that holds
    /// a single frame and is ended on that same frame.
    public async Task<ImportResult> ImportYoloAsync(
        int videoId,
        string labelsDirectory,
        YoloTask task,
        IReadOnlyDictionary<int, int> classIdToLabelId,
        IProgress<ImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(labelsDirectory))
        {
            throw new InvalidOperationException($"Folder not found: {labelsDirectory}");
        }

        var video = (await videos.GetVideosAsync()).FirstOrDefault(v => v.Id == videoId)
            ?? throw new InvalidOperationException("The video is no longer in this project.");

        // The case-insensitive ordinal sort fixes the order in which tracks are created and
        // progress is reported.
        var files = Directory.GetFiles(labelsDirectory, "*.txt", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (files.Count == 0)
        {
            throw new InvalidOperationException($"No .txt label files found under {labelsDirectory}.");
        }

        // The video's last frame index, capped by the licence limit. For example, 1000 frames with
        // a cap of 299 gives 299, and a zero-frame video gives at most 0.
        var lastAnnotatable = Math.Min(Math.Max(0, video.FrameCount - 1), license.Limits.MaxAnnotatableFrame(video));
        var warnings = new List<string>();
        var unmappedClasses = new HashSet<int>();
        int filesRead = 0, created = 0, skippedLines = 0, outsideLicence = 0, unnamedFiles = 0;

        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress?.Report(new ImportProgress("Reading labels", i + 1, files.Count));

            var frame = YoloLabelParser.FrameIndexFromFileName(file);
            if (frame is null)
            {
                unnamedFiles++;
                continue;
            }

            // Frames past the video's end get one warning per file, while licence overflow below
            // is only counted and summarised once.
            if (frame < 0 || frame > Math.Max(0, video.FrameCount - 1))
            {
                warnings.Add($"{Path.GetFileName(file)}: frame {frame} is outside this video.");
                continue;
            }

            if (frame > lastAnnotatable)
            {
                outsideLicence++;
                continue;
            }

            // The file is read only after the frame checks, so skipped files are never opened.
            var content = await File.ReadAllTextAsync(file, ct);
            var shapes = YoloLabelParser.Parse(content, task, video.Width, video.Height, out var skipped);
            skippedLines += skipped;
            filesRead++;

            foreach (var shape in shapes)
            {
                // Each unmapped id is recorded once however many shapes use it; the ids are listed
                // sorted in the warning.
                if (!classIdToLabelId.TryGetValue(shape.ClassId, out var labelId))
                {
                    unmappedClasses.Add(shape.ClassId);
                    continue;
                }

                // Creating the track and then setting its end to the same frame makes it a
                // one-frame track.
                var track = await annotations.CreateTrackAsync(
                    video.Id, labelId, shape.Geometry.ShapeType, frame.Value, shape.Geometry);
                await annotations.SetTrackEndAsync(track.Id, frame.Value);
                created++;
            }
        }

        if (unnamedFiles > 0)
        {
            warnings.Add($"{unnamedFiles} file(s) skipped: no frame number in the filename (expected something like name_000123.txt).");
        }

        if (unmappedClasses.Count > 0)
        {
            warnings.Add($"No label mapped for class id(s) {string.Join(", ", unmappedClasses.Order())} — those shapes were skipped.");
        }

        if (outsideLicence > 0)
        {
            warnings.Add($"{outsideLicence} file(s) skipped: past the {license.Limits.MaxAnnotatableSeconds:0}s the free tier can annotate.");
        }

        if (skippedLines > 0)
        {
            warnings.Add($"{skippedLines} line(s) could not be read as {task} labels.");
        }

        // Unnamed and out-of-video files appear only in the warnings, not in the result's counts.
        return new ImportResult(filesRead, created, skippedLines, outsideLicence, warnings);
    }
}
