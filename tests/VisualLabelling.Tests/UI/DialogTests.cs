/*
 * Drives the export and import dialogs end to end against a temporary project. It counts a real
 * ffmpeg clip and exports it to YOLO and COCO folders, shows the message for an empty dataset, and
 * imports a YOLO label folder whose classes are mapped to project labels by name.
 */
using Bunit;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI.Components;

namespace VisualLabelling.Tests.UI;

public class DialogTests
{
    /// <summary>
    /// Upper bound for the waits on exports, which read frames from the clip with ffmpeg.
    /// </summary>
    private static readonly TimeSpan Ffmpeg = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Export_dialog_checks_the_dataset_and_exports_yolo_and_coco()
    {
        await using var t = new UiTest();
        // A 1-second clip at the default 10 fps has 10 frames, which is where the 10 images and 10
        // label files below come from.
        var (car, video) = await t.Env.CreateWithVideoAsync(Clips.Make(t.Env.Root, "road.mp4"));
        await t.Env.Annotations.CreateTrackAsync(video.Id, car.Id, ShapeType.Box, 0, new BoxGeometry { X = 10, Y = 10, W = 40, H = 30 });
        var dialog = t.Ui.Render<ExportDialog>();
        dialog.WaitForElement("button[title^='Count what']:not([disabled])");

        await dialog.Find("button[title^='Count what']").ClickAsync(new());
        dialog.WaitForAssertion(() => Assert.Contains("10 images", dialog.Find(".vl-stats-line").TextContent));
        Assert.Equal("car", dialog.Find(".vl-stats-table tr:nth-child(2) td:nth-child(2)").TextContent);
        // Counting leaves the exports folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(t.Env.Projects.Current!.ExportsDirectory));

        // The name yolo run becomes the folder yolo_run, as the path check below shows.
        dialog.Find(".vl-export-field input").Change("yolo run");
        await dialog.Find(".vl-export-actions button.vl-primary").ClickAsync(new());
        dialog.WaitForAssertion(() => Assert.Contains("Export finished", dialog.Find(".vl-progress").TextContent), Ffmpeg);
        var yolo = Path.Combine(t.Env.Projects.Current.ExportsDirectory, "yolo_run");
        Assert.Equal(yolo, dialog.Find("p.vl-dim").TextContent);
        Assert.Equal(10, Directory.GetFiles(Path.Combine(yolo, "labels"), "*.txt", SearchOption.AllDirectories).Length);
        Assert.True(File.Exists(Path.Combine(yolo, "data.yaml")));

        dialog = t.Ui.Render<ExportDialog>();
        dialog.WaitForElement("button[title^='Count what']:not([disabled])");
        dialog.Find(".vl-export-field input").Change("coco run");
        // The first select picks the format, and COCO offers no Pose option.
        dialog.FindAll(".vl-export-field select")[0].Change("Coco");
        Assert.Empty(dialog.FindAll("option[value='Pose']"));
        await dialog.Find(".vl-export-actions button.vl-primary").ClickAsync(new());
        dialog.WaitForAssertion(() => Assert.Contains("Export finished", dialog.Find(".vl-progress").TextContent), Ffmpeg);
        var coco = Path.Combine(t.Env.Projects.Current.ExportsDirectory, "coco_run", "annotations");
        Assert.True(File.Exists(Path.Combine(coco, "instances_train.json")));
        Assert.True(File.Exists(Path.Combine(coco, "instances_val.json")));
    }

    [Fact]
    public async Task Export_dialog_shows_why_nothing_can_be_exported()
    {
        await using var t = new UiTest();
        await t.Env.CreateAsync();
        // A video row with no tracks leaves the counter nothing to export.
        await t.Env.AddVideoRowAsync();
        var dialog = t.Ui.Render<ExportDialog>();
        dialog.WaitForElement("button[title^='Count what']:not([disabled])");

        await dialog.Find("button[title^='Count what']").ClickAsync(new());
        dialog.WaitForAssertion(() => Assert.Contains("Nothing to export", dialog.Find(".vl-error").TextContent));
    }

    [Fact]
    public async Task Import_dialog_previews_maps_by_name_and_imports()
    {
        await using var t = new UiTest();
        t.Env.License.Tier = LicenseTier.Pro;
        await t.Env.CreateAsync();
        var bus = await t.Env.Labels.AddAsync("bus", "#00ff00");
        var car = await t.Env.Labels.AddAsync("car", "#ff0000");
        var video = await t.Env.AddVideoRowAsync();
        var labels = Path.Combine(t.Env.Root, "incoming", "labels");
        Directory.CreateDirectory(labels);
        // data.yaml names class 0 car and class 1 tree. The label file has one line for each
        // class, and its name ends in 000004.
        File.WriteAllText(Path.Combine(t.Env.Root, "incoming", "data.yaml"), "names: [car, tree]\n");
        File.WriteAllText(Path.Combine(labels, "cam_000004.txt"), "0 0.5 0.5 0.2 0.2\n1 0.2 0.2 0.1 0.1\n");

        var dialog = t.Ui.Render<ImportDialog>(p => p.Add(d => d.Video, video));
        t.Dialogs.Answers.Enqueue(labels);
        // The first non-primary button opens the folder picker, which receives the queued path.
        await dialog.WaitForElement("button:not(.vl-primary)").ClickAsync(new());

        Assert.Contains("1 label file(s) found, classes named by data.yaml", dialog.Find("p.vl-export-hint:last-of-type").TextContent);
        var rows = dialog.FindAll(".vl-class-map");
        Assert.Equal(["car", "tree"], rows.Select(r => r.QuerySelector(".vl-object-name")!.TextContent));
        Assert.Equal(car.Id.ToString(), rows[0].QuerySelector("select")!.GetAttribute("value"));
        // Classes are matched to labels by name. So car maps to the car label even though bus was
        // added first, and tree, which has no label of that name, shows 0 for unmapped.
        Assert.Equal("0", rows[1].QuerySelector("select")!.GetAttribute("value"));

        await dialog.Find(".vl-export-actions button.vl-primary").ClickAsync(new());
        // Only the class-0 line becomes an object, and class 1 is reported in the warnings. The
        // keyframe lands on frame 4, matching the 000004 in the file name.
        dialog.WaitForAssertion(() => Assert.Contains("1 object(s) from 1", dialog.Find(".vl-progress").TextContent));
        Assert.Contains("No label mapped for class id(s) 1", dialog.Find(".vl-import-warnings").TextContent);
        var track = Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));
        Assert.Equal((car.Id, 4), (track.LabelId, track.Keyframes[0].FrameIndex));
        Assert.NotEqual(bus.Id, track.LabelId);
    }
}
