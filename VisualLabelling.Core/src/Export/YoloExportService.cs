using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Media;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>
/// Exports an annotated dataset in the Ultralytics YOLO layout: <c>images/{split}/</c>,
/// <c>labels/{split}/{stem}.txt</c> with one normalised line per shape, and <c>data.yaml</c>.
/// The task decides which shapes take part (see <see cref="YoloFormatter.Participates"/>).
/// </summary>
public sealed class YoloExportService(
    IProjectManager projects,
    IVideoService videos,
    ILabelService labels,
    IAnnotationService annotations,
    ILicenseService license)
{
    /// <summary>Plans the export without writing files (preview/statistics).</summary>
    public async Task<ExportPlan> PlanAsync(ExportOptions options, CancellationToken ct = default)
    {
        var project = projects.Current ?? throw new InvalidOperationException("No project is open.");
        var allVideos = await videos.GetVideosAsync();
        if (options.VideoIds is not null)
            allVideos = allVideos.Where(v => options.VideoIds.Contains(v.Id)).ToList();
        return await ExportPlanner.BuildAsync(
            allVideos, await labels.GetLabelsAsync(), annotations,
            video => license.Limits.MaxAnnotatableFrame(video),
            shapeType => YoloFormatter.Participates(options.Task, shapeType),
            options.Plan, ct,
            (video, token) => FrameHasher.HashAllFramesAsync(
                Path.Combine(project.FolderPath, video.MediaRelativePath), token));
    }

    public async Task<ExportResult> ExportAsync(
        ExportOptions options,
        IProgress<ExportProgress>? progress = null,
        CancellationToken ct = default)
    {
        var project = projects.Current ?? throw new InvalidOperationException("No project is open.");
        progress?.Report(new ExportProgress("Collecting annotations", 0, 1));
        var plan = await PlanAsync(options, ct);
        var outDir = Path.Combine(project.ExportsDirectory, ExportWriter.Sanitize(options.ExportName));

        var splits = plan.UsesTest ? new[] { "train", "val", "test" } : new[] { "train", "val" };
        foreach (var split in splits)
        {
            Directory.CreateDirectory(Path.Combine(outDir, "images", split));
            Directory.CreateDirectory(Path.Combine(outDir, "labels", split));
        }

        int skippedShapes = 0, done = 0, trainImages = 0, valImages = 0, testImages = 0;
        foreach (var planned in plan.Frames)
        {
            ct.ThrowIfCancellationRequested();
            var video = planned.Video;
            var lines = new List<string>();
            foreach (var item in planned.Annotations)
            {
                var line = YoloFormatter.FormatLine(options.Task, plan.ClassIds[item.Track.LabelId],
                    item.Geometry, video.Width, video.Height);
                if (line is null) skippedShapes++;
                else lines.Add(line);
            }

            done++;
            // Label-free frames are not exported unless planned as background.
            if (lines.Count == 0 && !planned.IsBackground) continue;

            var splitDir = ExportWriter.SplitDirectory(planned.Split);
            progress?.Report(new ExportProgress($"Extracting frames ({splitDir})", done, plan.Frames.Count));
            var stem = ExportWriter.Stem(video, planned.Frame);
            await ExportWriter.WriteFrameAsync(
                project.FolderPath, video, planned.Frame, Path.Combine(outDir, "images", splitDir), stem, ct);
            await ExportWriter.WriteLabelFileAsync(Path.Combine(outDir, "labels", splitDir), stem, lines, ct);
            if (planned.Split == DatasetSplit.Val) valImages++;
            else if (planned.Split == DatasetSplit.Test) testImages++;
            else trainImages++;
        }

        progress?.Report(new ExportProgress("Writing data.yaml", plan.Frames.Count, plan.Frames.Count));
        // Pose datasets take their keypoint shape from the first class that has a schema.
        var pose = options.Task == YoloTask.Pose
            ? plan.Labels.Select(l => KeypointSchema.FromJson(l.KeypointSchemaJson)).FirstOrDefault(s => s is not null)
            : null;
        await ExportWriter.WriteDataYamlAsync(outDir, splits, plan.Labels.Select(l => l.Name), pose, ct);
        return new ExportResult(outDir, trainImages, valImages, skippedShapes, testImages, plan.BackgroundCount);
    }
}
