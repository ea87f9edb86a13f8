/*
 * Exercises editing on the editor page through synthetic pointer events and the page's keyboard
 * entry point, on the 90-frame 640x480 row at 30 fps that EditorTests.OpenAsync opens. Helpers
 * send a single press or a press-move-release drag to the SVG canvas, report which frame the
 * player is showing, and decode one keyframe's stored geometry. Each test then checks the rows
 * saved by the annotation service, and some also check the shared EditorState.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI.Editor;
using VisualLabelling.UI.Pages;
using static VisualLabelling.Tests.UI.EditorTests;

namespace VisualLabelling.Tests.UI;

/// <summary>The editor's drawing, selection, object list, timeline and toolbar on a paused frame.</summary>
public class EditingTests
{
    /// <summary>
    /// OpenAsync makes the canvas report a width of 640, the video's own width, so these offsets
    /// land on the same video pixel coordinates.
    /// </summary>
    private static async Task Press(IRenderedComponent<EditorPage> page, double x, double y, bool shift = false, long button = 0) =>
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointerdown", new PointerEventArgs { OffsetX = x, OffsetY = y, Button = button, ShiftKey = shift });

    /// <summary>
    /// One move between down and up is enough. A drag with equal ends is used below to show that a
    /// press without movement stores nothing.
    /// </summary>
    private static async Task Drag(IRenderedComponent<EditorPage> page, (double X, double Y) from, (double X, double Y) to)
    {
        await Press(page, from.X, from.Y);
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointermove", new PointerEventArgs { OffsetX = to.X, OffsetY = to.Y });
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointerup", new PointerEventArgs { OffsetX = to.X, OffsetY = to.Y });
    }

    /// <summary>
    /// Calls the same handler the page's JS key listener uses, on the renderer's dispatcher.
    /// </summary>
    private static Task Key(IRenderedComponent<EditorPage> page, string key, bool shift = false, bool ctrl = false) =>
        page.InvokeAsync(() => page.Instance.OnGlobalKeyJs(key, shift, ctrl));

    private static async Task<(IRenderedComponent<EditorPage> Page, EditorState State, Video Video, UiTest T)> ReadyAsync(UiTest t)
    {
        // Pro tier is set before OpenAsync renders the page. The player is then told its media is
        // ready, which EditorTests shows is what enables playback.
        t.Env.License.Tier = LicenseTier.Pro;
        var (page, state, video) = await OpenAsync(t);
        var player = page.FindComponent<VideoPlayer>();
        await player.InvokeAsync(player.Instance.OnMediaReady);
        return (page, state, video, t);
    }

    private static async Task ShowFrame(IRenderedComponent<EditorPage> page, int frame)
    {
        var player = page.FindComponent<VideoPlayer>();
        // Reports the middle of the frame, for example frame 10 as 10.5 / 30 = 0.35 s, which keeps
        // the time clear of both frame edges.
        await player.InvokeAsync(() => player.Instance.OnDisplayedTime((frame + 0.5) / 30));
    }

    /// <summary>
    /// Single throws unless exactly one keyframe sits on that frame.
    /// </summary>
    private static T Geometry<T>(TrackedObject track, int frame) where T : IGeometry =>
        (T)GeometryJson.Deserialize(track.ShapeType, track.Keyframes.Single(k => k.FrameIndex == frame).GeometryJson);

    [Fact]
    public async Task Polygons_close_on_the_first_vertex_or_enter_and_keypoints_follow_the_schema()
    {
        await using var t = new UiTest();
        var (page, state, video, _) = await ReadyAsync(t);
        var hand = await t.Env.Labels.AddAsync("hand", "#0000ff");
        hand.KeypointSchemaJson = new KeypointSchema { Keypoints = ["wrist", "thumb", "index"] }.ToJson();
        await t.Env.Labels.UpdateAsync(hand);
        state.Labels.Add(hand);

        await Key(page, "p");
        // The fourth click at (14, 12) is near the first vertex, so it closes the polygon instead
        // of adding a point, and the stored shape keeps three points.
        foreach (var (x, y) in new[] { (10d, 10d), (100d, 10d), (100d, 100d), (14d, 12d) }) await Press(page, x, y);
        await Key(page, "p");
        // This polygon keeps all four points and is closed by Enter.
        foreach (var (x, y) in new[] { (200d, 200d), (300d, 200d), (300d, 300d), (200d, 300d) }) await Press(page, x, y);
        await Key(page, "Enter");

        // The 2 key picks the second label, hand, and the keypoint tool fills its three named
        // points in order. A shift-click stores visibility 0 and a plain click stores 2.
        await Key(page, "2");
        await Key(page, "v");
        await Press(page, 20, 20);
        await Press(page, 40, 30);
        await Press(page, 30, 40, shift: true);

        var tracks = await t.Env.Annotations.GetTracksAsync(video.Id);
        Assert.Equal([ShapeType.Polygon, ShapeType.Polygon, ShapeType.Keypoints], tracks.OrderBy(x => x.Id).Select(x => x.ShapeType));
        Assert.Equal([(10d, 10d), (100d, 10d), (100d, 100d)], Geometry<PolygonGeometry>(tracks[0], 0).Points.Select(p => (p.X, p.Y)));
        Assert.Equal(4, Geometry<PolygonGeometry>(tracks[1], 0).Points.Count);
        Assert.Equal([new(20, 20, 2), new(40, 30, 2), new Keypoint(30, 40, 0)], Geometry<KeypointsGeometry>(tracks[2], 0).Points);
        Assert.Equal(hand.Id, tracks[2].LabelId);
    }

    [Fact]
    public async Task Select_moves_a_shape_resizes_it_by_a_handle_on_another_frame_and_ctrl_a_selects_all()
    {
        await using var t = new UiTest();
        var (page, state, video, _) = await ReadyAsync(t);
        var track = await state.Annotations!.CreateTrackAsync(state.Labels[0].Id, ShapeType.Box, 0, new BoxGeometry { X = 100, Y = 100, W = 50, H = 50 });
        await state.Annotations.CreateTrackAsync(state.Labels[0].Id, ShapeType.Box, 0, new BoxGeometry { X = 400, Y = 300, W = 20, H = 20 });
        await Key(page, "s");

        // The press at (120, 120) falls inside the first box, which spans 100 to 150, so the drag
        // moves it by (20, 10) to (120, 110) on frame 0 and selects it.
        await Drag(page, (120, 120), (140, 130));
        Assert.Equal(track.Id, state.SelectedTrackId);
        await ShowFrame(page, 10);
        // The press at (170, 160) is the moved box's bottom-right corner (120 + 50, 110 + 50).
        // Dragging it by (20, 10) makes the box 70 by 60 in a new keyframe at 10, while frame 0
        // keeps the moved box.
        await Drag(page, (170, 160), (190, 170));

        var stored = (await t.Env.Annotations.GetTracksAsync(video.Id)).Single(x => x.Id == track.Id);
        var moved = Geometry<BoxGeometry>(stored, 0);
        var resized = Geometry<BoxGeometry>(stored, 10);
        Assert.Equal((120d, 110d, 50d, 50d), (moved.X, moved.Y, moved.W, moved.H));
        Assert.Equal((120d, 110d, 70d, 60d), (resized.X, resized.Y, resized.W, resized.H));

        await ShowFrame(page, 5);
        // A drag with no movement on frame 5 adds no keyframe.
        await Drag(page, (130, 120), (130, 120));
        Assert.Equal([0, 10], (await t.Env.Annotations.GetTracksAsync(video.Id)).Single(x => x.Id == track.Id).Keyframes.Select(k => k.FrameIndex));

        await Key(page, "a", ctrl: true);
        Assert.Equal(2, state.SelectionCount);
        await Key(page, "Escape");
    }

    [Fact]
    public async Task Object_list_pins_hides_ends_sets_attributes_and_duplicates_and_deletes_in_bulk()
    {
        await using var t = new UiTest();
        var (page, state, video, _) = await ReadyAsync(t);
        var flag = await t.Env.Attributes.AddAsync(new AttributeDefinition { Name = "parked", ValueType = AttributeValueType.Bool });
        // The attribute was added after the page loaded, so the page is rendered again and State
        // is taken from the new render.
        page.Dispose();
        page = t.Ui.Render<EditorPage>(p => p.Add(e => e.VideoId, video.Id));
        state = page.WaitForComponent<ObjectListPanel>().Instance.State;
        var player = page.FindComponent<VideoPlayer>();
        await player.InvokeAsync(player.Instance.OnMediaReady);
        var track = await state.Annotations!.CreateTrackAsync(state.Labels[0].Id, ShapeType.Box, 0, new BoxGeometry { X = 10, Y = 10, W = 20, H = 20 });
        // Keyframes at 0 and 20 give an interpolated span for the pin at frame 10.
        await state.Annotations.UpsertKeyframeAsync(track, 20, new BoxGeometry { X = 50, Y = 10, W = 20, H = 20 });
        await page.Find(".vl-object-row").ClickAsync(new());

        await ShowFrame(page, 10);
        await page.Find("button[title^='Pin the interpolated']").ClickAsync(new());
        await ShowFrame(page, 15);
        // Frame 15 gets an outside keyframe and frame 18 an inside one again. Ending at frame 30
        // sets EndFrame without adding a keyframe.
        await page.Find("button[title^='The object leaves shot']").ClickAsync(new());
        await ShowFrame(page, 18);
        await page.Find("button[title^='The object is out of shot']").ClickAsync(new());
        await ShowFrame(page, 30);
        await page.Find("button[title^='The object leaves the scene']").ClickAsync(new());
        // With the track selected, checking the parked box stores the value as the string true.
        await page.Find(".vl-attr-row input[type=checkbox]").ChangeAsync(new() { Value = true });

        var stored = Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));
        Assert.Equal([(0, false), (10, false), (15, true), (18, false), (20, false)], stored.Keyframes.Select(k => (k.FrameIndex, k.IsOutside)));
        Assert.Equal(30, stored.EndFrame);
        Assert.Equal("true", Assert.Single(stored.AttributeValues).Value);
        Assert.Equal(flag.Id, stored.AttributeValues[0].AttributeDefinitionId);

        await ShowFrame(page, 5);
        await state.Annotations.CreateTrackAsync(state.Labels[0].Id, ShapeType.Box, 5, new BoxGeometry { X = 300, Y = 10, W = 20, H = 20 });
        await page.FindAll(".vl-object-row")[1].ClickAsync(new() { ShiftKey = true });
        Assert.Equal(2, state.SelectionCount);
        // Copying the two selected tracks gives four. The bulk delete then removes two, and the
        // single-row delete leaves one.
        await page.Find("button[title^='Copy them as new objects']").ClickAsync(new());
        Assert.Equal(4, (await t.Env.Annotations.GetTracksAsync(video.Id)).Count);
        await page.Find(".vl-bulk-actions button.vl-danger-btn").ClickAsync(new());
        Assert.Equal(2, (await t.Env.Annotations.GetTracksAsync(video.Id)).Count);
        await page.Find(".vl-object-delete").ClickAsync(new());
        Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));
    }

    [Fact]
    public async Task Timeline_scrubs_jumps_to_a_diamond_and_deletes_it_on_right_click()
    {
        await using var t = new UiTest();
        var (page, state, video, _) = await ReadyAsync(t);
        var track = await state.Annotations!.CreateTrackAsync(state.Labels[0].Id, ShapeType.Box, 0, new BoxGeometry { W = 10, H = 10 });
        await state.Annotations.UpsertKeyframeAsync(track, 45, new BoxGeometry { X = 30, W = 10, H = 10 });

        // Scrubbing to 30 seeks to the middle of frame 30, 30.5 / 30 s.
        await page.Find(".vl-scrub").InputAsync(new() { Value = "30" });
        Assert.Equal(30.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".vl-kf").Count));
        // The diamond for frame 45 sits at 45 / 89 = 50.562% along a row whose last index is 89,
        // and its border uses the car label's colour.
        Assert.Equal("left:50.562%; border-color:#ff0000", page.FindAll(".vl-kf")[1].GetAttribute("style"));
        await page.FindAll(".vl-kf")[1].ClickAsync(new());
        Assert.Equal(45.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);

        // A right-click deletes that keyframe, leaving only frame 0.
        await page.FindAll(".vl-kf")[1].ContextMenuAsync(new());
        Assert.Equal([0], (await t.Env.Annotations.GetTracksAsync(video.Id))[0].Keyframes.Select(k => k.FrameIndex));
    }

    [Fact]
    public async Task Toolbar_refuses_tools_with_a_reason_and_names_what_undo_and_redo_do()
    {
        await using var t = new UiTest();
        await t.Env.CreateAsync();
        var video = await t.Env.AddVideoRowAsync();
        var page = t.Ui.Render<EditorPage>(p => p.Add(e => e.VideoId, video.Id));
        var box = page.WaitForElement(".vl-toolbar button[title^='Add a label']");
        // With no labels yet, the box tool is disabled and a notice explains why.
        Assert.True(box.HasAttribute("disabled"));
        Assert.Contains("No labels yet", page.Find(".vl-notice-bar").TextContent);
        page.Dispose();

        var label = await t.Env.Labels.AddAsync("car", "#ff0000");
        page = t.Ui.Render<EditorPage>(p => p.Add(e => e.VideoId, video.Id));
        var state = page.WaitForComponent<ToolBar>().Instance.State;
        // The fourth button of the first tool group carries a refusal that names the label.
        Assert.StartsWith("‘car’ has no keypoint schema", page.FindAll(".vl-tool-group")[0].QuerySelectorAll("button")[3].GetAttribute("title"));
        // The keypoint key leaves the tool on Select and records the refusal in the state.
        await Key(page, "v");
        Assert.Equal(EditorTool.Select, state.Tool);
        Assert.StartsWith("‘car’ has no keypoint schema", state.ToolRefusal);

        // Created through the state's annotation store so that undo covers it. After undo, the
        // redo button names the action and the undo button shows there is nothing left to undo.
        await state.Annotations!.CreateTrackAsync(label.Id, ShapeType.Box, 0, new BoxGeometry { W = 10, H = 10 });
        await page.InvokeAsync(state.UndoAsync);
        page.WaitForAssertion(() => Assert.Equal("Redo create object (Ctrl+Shift+Z)", page.Find("button[title^='Redo']").GetAttribute("title")));
        Assert.Equal("Nothing to undo", page.Find("button[title='Nothing to undo']").GetAttribute("title"));
        await page.Find("button[title^='Redo']").ClickAsync(new());
        Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));
        Assert.Equal("100%", page.Find(".vl-toolbar .vl-tool-group:last-child .vl-dim").TextContent);
    }
}
