/*
 * Exports one shared four-object project to the YOLO detect, segment and pose layouts and checks
 * the label lines against hand-worked normalised numbers, plus data.yaml and the pairing of images
 * and labels per split. Further tests import the segment labels back, drop near-duplicate frames
 * while planning, check that frame extraction returns the right zero-based picture, and check that
 * an image-folder source is exported as its original files. The Lines helper reads a frame's label
 * file from whichever split received it.
 */
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Import;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Core;

public class YoloExportTests
{
    /// <summary>A 160x120 clip of 10 frames with a box (spilling left), an off-screen box, a
    /// polygon and a 3-point keypoint object on frames 0..9.</summary>
    private static async Task<(TestProject Env, YoloExportService Service, Video Video)> ProjectAsync()
    {
        // The caller owns env and disposes it; the tuple hands it back with the service and video.
        var env = new TestProject();
        env.License.Tier = LicenseTier.Pro;
        var (car, video) = await env.CreateWithVideoAsync(Clips.Make(env.Root, "road.mp4", seconds: 1));
        var person = await env.Labels.AddAsync("person", "#00ff00");
        var hand = await env.Labels.AddAsync("hand", "#0000ff");
        // The keypoint schema is stored as JSON on the label and saved with UpdateAsync; FlipIdx
        // [0,2,1] swaps thumb and index on a horizontal flip and reappears verbatim in data.yaml.
        hand.KeypointSchemaJson = new KeypointSchema { Keypoints = ["wrist", "thumb", "index"], Edges = [[0, 1], [0, 2]], FlipIdx = [0, 2, 1] }.ToJson();
        await env.Labels.UpdateAsync(hand);

        // Each object gets one keyframe at frame 0 and ends at frame 9, so it lies on every frame
        // of the clip.
        async Task Track(Label label, IGeometry geometry)
        {
            var track = await env.Annotations.CreateTrackAsync(video.Id, label.Id, geometry.ShapeType, 0, geometry);
            await env.Annotations.SetTrackEndAsync(track.Id, 9);
        }
        await Track(car, new BoxGeometry { X = -10, Y = 20, W = 40, H = 30 });
        // X = 500 lies wholly right of the 160-px frame, so this box has no visible part.
        await Track(car, new BoxGeometry { X = 500, Y = 20, W = 40, H = 30 });
        await Track(person, new PolygonGeometry { Points = [new(10, 10), new(50, 10), new(50, 50)] });
        await Track(hand, new KeypointsGeometry { Points = [new(20, 20, 2), new(40, 30, 1), new(30, 40, 0)] });
        var service = new YoloExportService(env.Projects, env.Videos, env.Labels, env.Annotations, env.License);
        return (env, service, video);
    }

    /// <summary>
    /// Frame granularity splits this one clip's frames between train and val.
    /// </summary>
    private static ExportOptions Options(YoloTask task) => new("run 1", task, SplitGranularity: SplitGranularity.Frame);

    /// <summary>
    /// Image and label share the stem from ExportWriter.Stem; files that do not exist are filtered
    /// out, so only the split that holds the frame contributes lines.
    /// </summary>
    private static string[] Lines(ExportResult result, Video video, int frame) =>
        new[] { "train", "val" }.Select(s => Path.Combine(result.OutputDirectory, "labels", s, ExportWriter.Stem(video, frame) + ".txt"))
            .Where(File.Exists).SelectMany(File.ReadAllLines).ToArray();

    [Fact]
    public async Task Detect_export_writes_the_ultralytics_layout_with_every_shape_as_a_box()
    {
        var (env, service, video) = await ProjectAsync();
        using var _ = env;
        var reports = new List<ExportProgress>();

        var result = await service.ExportAsync(Options(YoloTask.Detect), new SyncProgress(reports.Add));

        // The 10 frames split 8 train and 2 val; in detect the off-screen box is the shape skipped
        // on each of the ten frames.
        Assert.Equal((8, 2, 10), (result.TrainImages, result.ValImages, result.SkippedShapes));
        // Every image has a label file of the same stem in the same split, and every label file
        // has an image.
        foreach (var split in new[] { "train", "val" })
            Assert.Equal(
                Directory.GetFiles(Path.Combine(result.OutputDirectory, "images", split)).Select(Path.GetFileNameWithoutExtension).Order(),
                Directory.GetFiles(Path.Combine(result.OutputDirectory, "labels", split)).Select(Path.GetFileNameWithoutExtension).Order());
        // Frame 0, with x over 160 and y over 120 at six decimals: the car clipped to x 0..30, y
        // 20..50 gives centre 15/160 = 0.09375 and 35/120 = 0.291667, size 0.1875 × 0.25. The
        // hand's box spans only its visible points (20,20) and (40,30): centre 30/160 and 25/120,
        // size 20/160 by 10/120.
        Assert.Equal(
            ["0 0.09375 0.291667 0.1875 0.25", "1 0.1875 0.25 0.25 0.333333", "2 0.1875 0.208333 0.125 0.083333"],
            Lines(result, video, 0).Order());
        // data.yaml holds the absolute output path, the split folders relative to it, and the
        // label names keyed by class id in label order.
        Assert.Equal(
            $"path: {result.OutputDirectory}\ntrain: images/train\nval: images/val\nnames:\n  0: car\n  1: person\n  2: hand\n",
            File.ReadAllText(Path.Combine(result.OutputDirectory, "data.yaml")));
        // One "Extracting frames" report arrives per exported image, 10 in all.
        Assert.Equal(10, reports.Count(r => r.Phase.StartsWith("Extracting frames")));

        // Cancels on the first extraction report; the export must throw and leave at most one
        // label file in its folder.
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ExportAsync(
            Options(YoloTask.Detect) with { ExportName = "stopped" },
            new SyncProgress(p => { if (p.Phase.StartsWith("Extracting")) cts.Cancel(); }), cts.Token));
        Assert.True(Directory.GetFiles(Path.Combine(env.Projects.Current!.ExportsDirectory, "stopped"), "*.txt", SearchOption.AllDirectories).Length <= 1);
    }

    [Fact]
    public async Task Segment_export_writes_polygons_and_boxes_as_rectangles()
    {
        var (env, service, video) = await ProjectAsync();
        using var _ = env;

        var result = await service.ExportAsync(Options(YoloTask.Segment));

        Assert.Equal(10, result.SkippedShapes);
        // The car rectangle's corners (0,20),(30,20),(30,50),(0,50) normalise to 0 0.166667,
        // 0.1875 0.166667, 0.1875 0.416667 and 0 0.416667; the triangle gives 10/160 = 0.0625,
        // 10/120 = 0.083333, 50/160 = 0.3125 and 50/120 = 0.416667.
        Assert.Equal(
            ["0 0 0.166667 0.1875 0.166667 0.1875 0.416667 0 0.416667", "1 0.0625 0.083333 0.3125 0.083333 0.3125 0.416667"],
            Lines(result, video, 4).Order());
    }

    [Fact]
    public async Task Pose_export_writes_keypoints_and_the_keypoint_shape()
    {
        var (env, service, video) = await ProjectAsync();
        using var _ = env;

        var result = await service.ExportAsync(Options(YoloTask.Pose));

        Assert.Equal(0, result.SkippedShapes);
        // After the class and box come x y v triples: (20,20,2) becomes 0.125 0.166667 2,
        // (40,30,1) becomes 0.25 0.25 1, and the hidden (30,40,0) keeps its coordinates as 0.1875
        // 0.333333 0.
        Assert.Equal(["2 0.1875 0.208333 0.125 0.083333 0.125 0.166667 2 0.25 0.25 1 0.1875 0.333333 0"], Lines(result, video, 7));
        var yaml = File.ReadAllText(Path.Combine(result.OutputDirectory, "data.yaml"));
        // kpt_shape is the keypoint count by 3 values each, and flip_idx comes from the schema;
        // both precede names.
        Assert.Contains("kpt_shape: [3, 3]\nflip_idx: [0, 2, 1]\nnames:\n", yaml);
    }

    [Fact]
    public async Task Exported_labels_import_back_as_the_same_shapes_on_the_same_frames()
    {
        var (env, service, video) = await ProjectAsync();
        using var _ = env;
        // Segment output is used, so boxes come back as polygons.
        var result = await service.ExportAsync(Options(YoloTask.Segment));
        var target = await env.Videos.ImportAsync(Clips.Make(env.Root, "copy.mp4", seconds: 1));

        var labelsFolder = Path.Combine(result.OutputDirectory, "labels");
        var preview = AnnotationImportService.Preview(labelsFolder);
        // Only classes 0 and 1 appear, because the segment export wrote no hand lines.
        Assert.Equal([0, 1], preview.ClassIds);
        var byName = (await env.Labels.GetLabelsAsync()).ToDictionary(l => l.Name, l => l.Id);
        // Maps each file class id to the project label with the same name.
        var mapping = preview.ClassIds.ToDictionary(id => id, id => byName[preview.NameFor(id)]);
        var imported = await new AnnotationImportService(env.Videos, env.Annotations, env.License)
            .ImportYoloAsync(target.Id, labelsFolder, YoloTask.Segment, mapping);

        // Two objects per frame over ten frames; each label line becomes its own single-keyframe
        // track.
        Assert.Equal(20, imported.ObjectsCreated);
        var tracks = await env.Annotations.GetTracksAsync(target.Id);
        Assert.Equal(Enumerable.Range(0, 10), tracks.Select(t => t.Keyframes.Single().FrameIndex).Distinct().Order());
        // EndFrame 6 picks the track imported from frame 6, since each imported track ends on its
        // own frame.
        var person = tracks.First(t => t.LabelId == byName["person"] && t.EndFrame == 6);
        var points = ((PolygonGeometry)GeometryJson.Deserialize(ShapeType.Polygon, person.Keyframes[0].GeometryJson)).Points;
        // Values are rounded to 3 decimals because the label files keep only six decimals of the
        // normalised numbers.
        Assert.Equal([(10d, 10d), (50d, 10d), (50d, 50d)], points.Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))));
        var car = tracks.First(t => t.LabelId == byName["car"] && t.EndFrame == 6);
        var corners = ((PolygonGeometry)GeometryJson.Deserialize(ShapeType.Polygon, car.Keyframes[0].GeometryJson)).Points;
        // The car comes back as its clipped four corners, starting at x 0 rather than -10.
        Assert.Equal([(0d, 20d), (30d, 20d), (30d, 50d), (0d, 50d)], corners.Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))));
    }

    [Fact]
    public async Task Near_duplicate_frames_are_left_out()
    {
        using var env = new TestProject();
        var stills = Path.Combine(env.Root, "stills");
        // Stills 1 to 3 share one test pattern and 4 to 6 another, giving two runs of identical
        // frames.
        for (int i = 1; i <= 6; i++) Clips.Image(stills, $"f{i}.png", 160, 120, source: i <= 3 ? "testsrc" : "smptebars");
        var clip = Path.Combine(env.Root, "repeats.mp4");
        Clips.Run("-framerate", "10", "-i", Path.Combine(stills, "f%d.png"), "-c:v", "libx264", "-pix_fmt", "yuv420p", clip);
        var (car, video) = await env.CreateWithVideoAsync(clip);
        await env.Annotations.CreateTrackAsync(video.Id, car.Id, ShapeType.Box, 0, new BoxGeometry { X = 10, Y = 10, W = 50, H = 50 });
        var service = new YoloExportService(env.Projects, env.Videos, env.Labels, env.Annotations, env.License);

        // With a threshold of 5, one frame of each identical run is kept: 0 and 3.
        var plan = await service.PlanAsync(new ExportOptions("dedupe", YoloTask.Detect, MinFrameDifference: 5));
        Assert.Equal([0, 3], plan.Frames.Select(f => f.Frame).Order());
        // Asking for background frames does not bring the dropped repeats back.
        var withBackground = await service.PlanAsync(new ExportOptions("background", YoloTask.Detect, BackgroundFraction: 1, MinFrameDifference: 5));
        Assert.Equal([0, 3], withBackground.Frames.Select(f => f.Frame).Order());

        var all = await service.PlanAsync(new ExportOptions("all", YoloTask.Detect));
        Assert.Equal(6, all.Frames.Count);
    }

    [Fact]
    public async Task Extracted_frame_is_the_picture_of_that_zero_based_frame()
    {
        using var env = new TestProject();
        var stills = Path.Combine(env.Root, "stills");
        string[] colours = ["red", "lime", "blue"];
        for (int i = 0; i < 3; i++) Clips.Image(stills, $"f{i + 1}.png", color: colours[i]);
        var clip = Path.Combine(env.Root, "colours.mp4");
        Clips.Run("-framerate", "10", "-i", Path.Combine(stills, "f%d.png"), "-c:v", "libx264", "-pix_fmt", "yuv420p", clip);

        for (int frame = 0; frame < 3; frame++)
        {
            var image = Path.Combine(env.Root, $"frame{frame}.jpg");
            await ExportWriter.ExtractFrameAsync(clip, image, frame, 10, CancellationToken.None);
            var (r, g, b) = Clips.MeanColour(image);
            var expected = colours[frame] switch { "red" => (255, 0, 0), "lime" => (0, 255, 0), _ => (0, 0, 255) };
            // A margin of 40 per channel absorbs the colour shift from H.264 yuv420p and JPEG
            // encoding.
            Assert.True(Math.Abs(r - expected.Item1) < 40 && Math.Abs(g - expected.Item2) < 40 && Math.Abs(b - expected.Item3) < 40,
                $"frame {frame}: got ({r}, {g}, {b}), expected {colours[frame]}");
        }
    }

    [Fact]
    public async Task Image_folder_exports_its_original_frames_under_the_same_stems()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var car = await env.Labels.AddAsync("car", "#ff0000");
        var stills = Path.Combine(env.Root, "stills");
        string[] colours = ["red", "lime", "blue"];
        for (int i = 0; i < 3; i++) Clips.Image(stills, $"shot{i + 1}.png", color: colours[i]);
        var video = await env.Videos.ImportImageFolderAsync(stills);
        await env.Annotations.CreateTrackAsync(video.Id, car.Id, ShapeType.Box, 0, new BoxGeometry { X = 1, Y = 1, W = 20, H = 20 });
        var service = new YoloExportService(env.Projects, env.Videos, env.Labels, env.Annotations, env.License);

        // ValFraction 0 puts every frame in train.
        var result = await service.ExportAsync(new ExportOptions("stills", YoloTask.Detect, ValFraction: 0));

        Assert.Equal(3, result.TrainImages);
        for (int frame = 0; frame < 3; frame++)
        {
            var stem = ExportWriter.Stem(video, frame);
            // Each frame goes out as its source PNG byte for byte under the frame's stem, not
            // re-encoded.
            Assert.Equal(File.ReadAllBytes(Path.Combine(stills, $"shot{frame + 1}.png")),
                File.ReadAllBytes(Path.Combine(result.OutputDirectory, "images", "train", stem + ".png")));
            Assert.True(File.Exists(Path.Combine(result.OutputDirectory, "labels", "train", stem + ".txt")));
        }
    }
}
