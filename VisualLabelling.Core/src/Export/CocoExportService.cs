/*
 * Exports the open project's annotated frames as a COCO dataset. PlanAsync selects the videos and
 * labels and asks ExportPlanner for the frames, split assignments and class indices. ExportAsync
 * then walks those planned frames, turns each shape into a COCO annotation, writes the frame image
 * into its split folder and collects everything in one CocoDataset per split. Image and annotation
 * ids are counted separately for each split and advance only when a frame is actually written. All
 * annotation files are serialized at the end, after every frame has been processed.
 */
using System.IO;
using System.Text.Json;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Media;

namespace VisualLabelling.Core.Export;

/// <summary>
/// Exports an annotated dataset in COCO format: frames per split under
/// <c>images/</c> plus <c>annotations/instances_{split}.json</c> using the
/// standard keys (images, annotations, categories).
///
/// Every shape gets a bounding box; where a COCO equivalent exists it is
/// converted further (polygon → segmentation, box → rectangular segmentation,
/// keypoints → keypoints/num_keypoints). Track attributes are carried per
/// annotation.
/// </summary>
public sealed class CocoExportService
{
    private readonly IProjectManager _projects;
    private readonly IVideoService _videos;
    private readonly ILabelService _labels;
    private readonly IAnnotationService _annotations;
    private readonly IAttributeService _attributes;
    private readonly ILicenseService _license;

    public CocoExportService(
        IProjectManager projects,
        IVideoService videos,
        ILabelService labels,
        IAnnotationService annotations,
        IAttributeService attributes,
        ILicenseService license)
    {
        _projects = projects;
        _videos = videos;
        _labels = labels;
        _annotations = annotations;
        _attributes = attributes;
        _license = license;
    }

    /// <summary>Plans the export without writing files (preview/statistics).</summary>
    public async Task<ExportPlan> PlanAsync(CocoExportOptions options, CancellationToken ct = default)
    {
        // Throws when no project is open, so the FolderPath lookup in the hashing callback below
        // can rely on Current being set.
        if (_projects.Current is null) throw new InvalidOperationException("No project is open.");
        var allVideos = await _videos.GetVideosAsync();
        // A null VideoIds means every video in the project is planned; a non-null list keeps only
        // matching ids, so an empty list plans nothing.
        if (options.VideoIds is not null)
            allVideos = allVideos.Where(v => options.VideoIds.Contains(v.Id)).ToList();
        var labels = await _labels.GetLabelsAsync();
        // Each video is capped at the license's maximum annotatable frame, and the predicate
        // accepts every video.
        return await ExportPlanner.BuildAsync(
            allVideos, labels, _annotations,
            video => _license.Limits.MaxAnnotatableFrame(video),
            _ => true,
            options.Plan, ct,
            (video, token) => FrameHasher.HashAllFramesAsync(
                Path.Combine(_projects.Current.FolderPath, video.MediaRelativePath), token));
    }

    public async Task<ExportResult> ExportAsync(
        CocoExportOptions options,
        IProgress<ExportProgress>? progress = null,
        CancellationToken ct = default)
    {
        var project = _projects.Current ?? throw new InvalidOperationException("No project is open.");
        progress?.Report(new ExportProgress("Collecting annotations", 0, 1));

        var definitions = await _attributes.GetDefinitionsAsync();
        var attributeDefinitions = definitions.ToDictionary(d => d.Id);

        // Planning runs inside ExportAsync, so the preview and the real export build their frame
        // lists the same way.
        var plan = await PlanAsync(options, ct);
        var outDir = Path.Combine(project.ExportsDirectory, ExportWriter.Sanitize(options.ExportName));

        // COCO has a fixed structure (images/ + annotations/): the subdivision
        // is encoded in the file names and directories per split.
        Directory.CreateDirectory(Path.Combine(outDir, "annotations"));
        var splits = plan.UsesTest
            ? new[] { "train", "val", "test" }
            : new[] { "train", "val" };
        foreach (var split in splits)
            Directory.CreateDirectory(Path.Combine(outDir, "images", split));

        var categories = CocoFormatter.BuildCategories(plan.Labels, plan.ClassIds);
        var datasets = splits.ToDictionary(split => split, split => new CocoDataset
        {
            Info = new CocoInfo
            {
                Description = $"{project.Name} — {options.ExportName} ({split})",
                DateCreated = DateTime.UtcNow.ToString("O"),
            },
            Categories = categories
        });

        int skippedShapes = 0;
        int done = 0;
        // Image and annotation ids run contiguously per export (per file).
        var nextImageId = splits.ToDictionary(s => s, _ => 1);
        var nextAnnotationId = splits.ToDictionary(s => s, _ => 1);
        int trainImages = 0, valImages = 0, testImages = 0;

        foreach (var planned in plan.Frames)
        {
            ct.ThrowIfCancellationRequested();
            var video = planned.Video;
            var splitDir = ExportWriter.SplitDirectory(planned.Split);
            var dataset = datasets[splitDir];
            var stem = ExportWriter.Stem(video, planned.Frame);
            var imageId = nextImageId[splitDir];

            var built = new List<CocoAnnotation>();
            foreach (var item in planned.Annotations)
            {
                // Class indices are zero-based, and BuildCategories adds the same +1, so class
                // index 0 becomes category 1 in both places.
                int categoryId = plan.ClassIds[item.Track.LabelId] + 1;
                // Ids are provisional here: the base counter is only committed once the frame is
                // written. With a base of 5 and three built shapes the ids are 5, 6 and 7, and the
                // counter then moves to 8. A rejected shape takes no id because built.Count does
                // not grow.
                var ann = CocoFormatter.TryBuildAnnotation(
                    nextAnnotationId[splitDir] + built.Count, imageId, categoryId,
                    item.Geometry, video.Width, video.Height);
                // Rejected when the bounding box, clamped to the image, is less than one pixel
                // wide or high.
                if (ann is null)
                {
                    skippedShapes++;
                    continue;
                }
                ann.Attributes = CocoFormatter.BuildAttributes(item.Track, attributeDefinitions);
                built.Add(ann);
            }

            // Label-free frames are not exported unless planned as background.
            if (built.Count == 0 && !planned.IsBackground)
            {
                done++;
                continue;
            }

            progress?.Report(new ExportProgress($"Extracting frames ({splitDir})", done + 1, plan.Frames.Count));

            var jpgName = await ExportWriter.WriteFrameAsync(
                project.FolderPath, video, planned.Frame,
                Path.Combine(outDir, "images", splitDir), stem, ct);
            dataset.Images.Add(new CocoImage
            {
                Id = imageId,
                FileName = stem + jpgName,
                Width = video.Width,
                Height = video.Height
            });
            dataset.Annotations.AddRange(built);
            nextImageId[splitDir] = imageId + 1;
            nextAnnotationId[splitDir] += built.Count;
            // Any split other than Val or Test is counted as train.
            if (planned.Split == DatasetSplit.Val) valImages++;
            else if (planned.Split == DatasetSplit.Test) testImages++;
            else trainImages++;
            done++;
        }

        progress?.Report(new ExportProgress("Writing annotations", plan.Frames.Count, plan.Frames.Count));
        // An annotation file is written for every split, even one that received no images.
        foreach (var (split, dataset) in datasets)
            await File.WriteAllTextAsync(
                Path.Combine(outDir, "annotations", $"instances_{split}.json"),
                CocoFormatter.Serialize(dataset), ct);
        return new ExportResult(outDir, trainImages, valImages, skippedShapes, testImages, plan.BackgroundCount);
    }
}
