/*
 * Builds a small project, runs the COCO export service and checks the folder and JSON it writes,
 * then runs only its planning step and feeds the plan to the dataset analyser. The export test
 * merges the image and annotation arrays of both instances files, because at frame granularity
 * each frame lands in either split. The planning test covers the free-tier frame cap, frame
 * stride, background sampling and the analyser's counts and warnings, and confirms that planning
 * writes nothing.
 */
using System.Text.Json;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Core;

public class CocoExportTests
{
    /// <summary>
    /// Wires the service to the test project's own repositories and licence object, so a tier
    /// change made on env.License before the call applies to it.
    /// </summary>
    private static CocoExportService Service(TestProject env) =>
        new(env.Projects, env.Videos, env.Labels, env.Annotations, env.Attributes, env.License);

    [Fact]
    public async Task Coco_export_writes_images_and_instances_per_split()
    {
        using var env = new TestProject();
        // Pro is needed because the free tier refuses a second label.
        env.License.Tier = LicenseTier.Pro;
        var (car, video) = await env.CreateWithVideoAsync(Clips.Make(env.Root, "road.mp4", seconds: 1));
        var person = await env.Labels.AddAsync("person", "#00ff00");
        var colour = await env.Attributes.AddAsync(new AttributeDefinition { Name = "parked", ValueType = AttributeValueType.Bool });
        // The box starts 10 px left of the image; the export clips it to x 0..30, hence bbox [0,
        // 20, 30, 30] below.
        var box = await env.Annotations.CreateTrackAsync(video.Id, car.Id, ShapeType.Box, 0, new BoxGeometry { X = -10, Y = 20, W = 40, H = 30 });
        await env.Annotations.SetTrackAttributeAsync(box.Id, colour.Id, "true");
        await env.Annotations.CreateTrackAsync(video.Id, person.Id, ShapeType.Polygon, 5,
            new PolygonGeometry { Points = [new(10, 10), new(50, 10), new(50, 50)] });

        var result = await Service(env).ExportAsync(new CocoExportOptions("run 1", SplitGranularity: SplitGranularity.Frame));

        // The export name "run 1" becomes the folder run_1 under the project's exports directory.
        Assert.Equal(Path.Combine(env.Projects.Current!.ExportsDirectory, "run_1"), result.OutputDirectory);
        // The one-second clip gives 10 frames, split per frame 8 train and 2 val, with no shape
        // skipped.
        Assert.Equal((8, 2, 0), (result.TrainImages, result.ValImages, result.SkippedShapes));
        Assert.Equal(8, Directory.GetFiles(Path.Combine(result.OutputDirectory, "images", "train"), "*.jpg").Length);

        using var train = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputDirectory, "annotations", "instances_train.json")));
        using var val = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputDirectory, "annotations", "instances_val.json")));
        var root = train.RootElement;
        Assert.Equal(["car", "person"], root.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        var images = root.GetProperty("images").EnumerateArray().Concat(val.RootElement.GetProperty("images").EnumerateArray()).ToList();
        Assert.Equal(10, images.Count);
        Assert.All(images, i => Assert.Equal((160, 120), (i.GetProperty("width").GetInt32(), i.GetProperty("height").GetInt32())));
        var annotations = root.GetProperty("annotations").EnumerateArray()
            .Concat(val.RootElement.GetProperty("annotations").EnumerateArray()).ToList();
        // 15 matches the box on all ten frames plus the polygon on frames 5 to 9.
        Assert.Equal(15, annotations.Count);

        // category_id counts from 1 in categories order: 1 is car, 2 is person.
        var boxAnnotation = annotations.First(a => a.GetProperty("category_id").GetInt32() == 1);
        Assert.Equal([0d, 20, 30, 30], boxAnnotation.GetProperty("bbox").EnumerateArray().Select(v => v.GetDouble()));
        // The "true" string stored for the Bool attribute comes out as a JSON boolean under the
        // definition's name.
        Assert.True(boxAnnotation.GetProperty("attributes").GetProperty("parked").GetBoolean());
        var polygon = annotations.First(a => a.GetProperty("category_id").GetInt32() == 2);
        // The triangle (10,10),(50,10),(50,50) has area 40·40/2 = 800, and its one ring holds 3
        // points as 6 flat x,y numbers.
        Assert.Equal(800, polygon.GetProperty("area").GetDouble());
        Assert.Equal(6, polygon.GetProperty("segmentation")[0].GetArrayLength());
    }

    [Fact]
    public async Task Dataset_check_plans_frames_under_the_free_cap_with_background_and_warns()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var car = await env.Labels.AddAsync("car", "#ff0000");
        // 30 s at 10 fps: the free tier may annotate frames 0..99.
        var video = await env.AddVideoRowAsync(frameCount: 300, fps: 10);
        var track = await env.Annotations.CreateTrackAsync(video.Id, car.Id, ShapeType.Box, 0, new BoxGeometry { X = 0, Y = 0, W = 10, H = 10 });
        await env.Annotations.UpsertKeyframeAsync(track.Id, 200, new BoxGeometry { X = 100, Y = 0, W = 10, H = 10 });

        var plan = await Service(env).PlanAsync(new CocoExportOptions("check", FrameStride: 2, BackgroundFraction: 0));
        // Stride 2 over the allowed frames 0..99 gives 0, 2, …, 98, so 50 frames, even though the
        // keyframe at 200 carries the track further.
        Assert.Equal(50, plan.Frames.Count);
        Assert.True(plan.Frames.Max(f => f.Frame) <= 99);

        // Ending the track at 39 leaves 40 annotated frames; with the default stride each is
        // planned, and BackgroundFraction 0.5 adds 20 frames with no shape, 60 in all.
        await env.Annotations.SetTrackEndAsync(track.Id, 39);
        plan = await Service(env).PlanAsync(new CocoExportOptions("check", BackgroundFraction: 0.5, ValFraction: 0.25));
        var stats = DatasetAnalyser.Compute(plan);
        Assert.Equal((60, 20, 40), (stats.TotalImages, stats.BackgroundImages, stats.TotalInstances));
        Assert.Equal(stats.TotalImages, stats.TrainImages + stats.ValImages);
        var cls = Assert.Single(stats.Classes);
        Assert.Equal((0, "car", 40), (cls.ClassId, cls.Name, cls.Instances));
        // One 10×10 box in a 640×480 frame gives a median area fraction of 100 / 307200, small
        // enough to raise the tiny-objects warning.
        Assert.Equal(100d / (640 * 480), cls.MedianAreaFraction, 9);
        Assert.Contains(stats.Warnings, w => w.Message.Contains("'car' objects are tiny"));
        Assert.DoesNotContain(stats.Warnings, w => w.Message.Contains("No background frames"));
        // Planning and analysis leave the exports folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(env.Projects.Current!.ExportsDirectory));
    }
}
