/*
 * Writes a tiny YOLO dataset by hand, previews it and imports its detect labels into a 600-frame
 * video, then checks the counts and the single box created. File names carry the frame number, and
 * the data.yaml one folder above labels supplies the class names.
 */
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Import;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Core;

public class YoloImportTests
{
    [Fact]
    public async Task Preview_and_import_yolo_labels_into_a_video()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var car = await env.Labels.AddAsync("car", "#ff0000");
        // 20 s at 30 fps: the free tier may annotate frames 0..299.
        var video = await env.AddVideoRowAsync(frameCount: 600, fps: 30);
        var labels = Path.Combine(env.Root, "dataset", "labels");
        Directory.CreateDirectory(labels);
        File.WriteAllText(Path.Combine(env.Root, "dataset", "data.yaml"), "path: .\nnames:\n  0: car\n  1: person\n");
        // Frame 2 holds one importable car line, a person line that has no mapping, and a line
        // that does not parse.
        File.WriteAllText(Path.Combine(labels, "clip_000002.txt"), "0 0.5 0.5 0.25 0.5\n1 0.1 0.1 0.1 0.1\nbroken line\n");
        File.WriteAllText(Path.Combine(labels, "clip_000400.txt"), "0 0.5 0.5 0.1 0.1\n");
        // Frame 400 is past the free cap of 299, and frame 900 is past the video's 600 frames;
        // notes.txt has no frame number.
        File.WriteAllText(Path.Combine(labels, "clip_000900.txt"), "0 0.5 0.5 0.1 0.1\n");
        File.WriteAllText(Path.Combine(labels, "notes.txt"), "0 0.5 0.5 0.1 0.1\n");

        var preview = AnnotationImportService.Preview(labels);
        Assert.Equal([0, 1], preview.ClassIds);
        // FileCount counts all four .txt files, notes.txt included.
        Assert.Equal(("car", "person", 4), (preview.NameFor(0), preview.NameFor(1), preview.FileCount));

        var service = new AnnotationImportService(env.Videos, env.Annotations, env.License);
        // Only class 0 is mapped, to car; other classes are left out.
        var result = await service.ImportYoloAsync(video.Id, labels, YoloTask.Detect, new Dictionary<int, int> { [0] = car.Id });

        Assert.Equal((1, 1, 1, 1), (result.FilesRead, result.ObjectsCreated, result.LinesSkipped, result.FramesOutsideLicence));
        Assert.Equal(5, result.Warnings.Count);
        var track = Assert.Single(await env.Annotations.GetTracksAsync(video.Id));
        // The box becomes a single-keyframe track that ends on its own frame 2.
        Assert.Equal((car.Id, 2, 2), (track.LabelId, track.Keyframes.Single().FrameIndex, track.EndFrame));
        var box = (BoxGeometry)GeometryJson.Deserialize(track.ShapeType, track.Keyframes[0].GeometryJson);
        // 0.5 0.5 0.25 0.5 on a 640×480 frame gives w 160 and h 240, x = 320 − 80 = 240 and y =
        // 240 − 120 = 120.
        Assert.Equal((240d, 120d, 160d, 240d), (box.X, box.Y, box.W, box.H));
    }
}
