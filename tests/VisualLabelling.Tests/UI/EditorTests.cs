/*
 * Checks the editor page's playback wiring and keyboard control on a video row with no media,
 * using bUnit's recorded JS calls instead of a browser player. OpenAsync creates a project with
 * one label, car, and a 30 fps row, answers the canvas width query with 640, and returns the
 * EditorState shared by the page and its controls. Tests then feed player reports (media ready,
 * displayed time, play state) into VideoPlayer and read the resulting seek, play, pause and
 * setRate calls through Calls.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI.Editor;
using VisualLabelling.UI.Pages;

namespace VisualLabelling.Tests.UI;

public class EditorTests
{
    private const string Player = "./_content/VisualLabelling.UI/js/videoPlayer.js";

    /// <summary>The editor page on a 640x480 video row of the given length at 30 fps.</summary>
    internal static async Task<(IRenderedComponent<EditorPage> Page, EditorState State, Video Video)> OpenAsync(UiTest t, int frames = 90)
    {
        await t.Env.CreateAsync();
        await t.Env.Labels.AddAsync("car", "#ff0000");
        var video = await t.Env.AddVideoRowAsync(frameCount: frames);
        // Every getClientWidth call gets 640, equal to the row's width, so canvas offsets map
        // one-to-one onto video pixels.
        t.Ui.JSInterop.SetupModule("./_content/VisualLabelling.UI/js/canvas.js")
            .Setup<double>("getClientWidth", _ => true).SetResult(640);
        var page = t.Ui.Render<EditorPage>(p => p.Add(e => e.VideoId, video.Id));
        // The controls appear once the page has loaded the row, and their State is the object the
        // page uses.
        var controls = page.WaitForComponent<PlaybackControls>();
        return (page, controls.Instance.State, video);
    }

    /// <summary>
    /// Returns one argument array per matching call, in call order. Tests read index 1, the time or
    /// rate that was passed.
    /// </summary>
    internal static IEnumerable<object?[]> Calls(UiTest t, string identifier) =>
        t.Ui.JSInterop.Invocations.Where(i => i.Identifier == identifier).Select(i => i.Arguments.ToArray());

    [Fact]
    public async Task Player_reports_move_the_state_and_the_controls_call_through_it()
    {
        await using var t = new UiTest();
        var (page, state, _) = await OpenAsync(t);
        var player = page.FindComponent<VideoPlayer>();
        var controls = page.FindComponent<PlaybackControls>();
        Assert.Equal("media://media/clip.mp4", page.Find("video").GetAttribute("src"));
        // Play stays disabled until the player reports its media is ready.
        Assert.True(controls.Find(".vl-play").HasAttribute("disabled"));

        await player.InvokeAsync(player.Instance.OnMediaReady);
        controls.WaitForAssertion(() => Assert.False(controls.Find(".vl-play").HasAttribute("disabled")));

        await state.SeekToFrameAsync(12);
        // Seeks aim at the middle of a frame, so frame 12 becomes 12.5 / 30 s.
        Assert.Equal(12.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);
        await player.InvokeAsync(() => player.Instance.OnDisplayedTime(12.5 / 30));
        // A time a hair before frame 13's start still counts as frame 13, so a floating-point
        // shortfall does not drop a frame.
        await player.InvokeAsync(() => player.Instance.OnDisplayedTime(13 / 30.0 - 1e-7));
        Assert.Equal(13, state.CurrentFrame);
        // 89 is the last index of the 90 frames, and 13 / 30 s = 0.433 s.
        controls.WaitForAssertion(() => Assert.Equal("Frame 13 / 89 · 0:00.433", controls.Find(".vl-frame-readout").TextContent));

        await controls.Find(".vl-play").ClickAsync(new());
        Assert.Single(Calls(t, "play"));
        await player.InvokeAsync(() => player.Instance.OnPlayState(true));
        Assert.True(state.IsPlaying);
        // Stepping while playing pauses first, then seeks 10 frames on from 13, to 23.5 / 30 s.
        await controls.Find("button[title='Forward 10 frames']").ClickAsync(new());
        Assert.Single(Calls(t, "pause"));
        Assert.Equal(23.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);
        await controls.Find("select").ChangeAsync(new() { Value = "2" });
        Assert.Equal((2.0, 2.0), (state.PlaybackRate, (double)Calls(t, "setRate").Single()[1]!));

        await player.InvokeAsync(() => player.Instance.OnPlayState(false));
        Assert.False(state.IsPlaying);

        // Disposing clears the state's seek handler and detaches the JS player once.
        await t.Ui.DisposeComponentsAsync();
        Assert.Null(state.SeekHandler);
        Assert.Single(Calls(t, "detach"));
    }

    [Fact]
    public async Task Keys_pick_tools_and_labels_undo_a_drawn_box_and_step_frames()
    {
        await using var t = new UiTest();
        t.Env.License.Tier = LicenseTier.Pro;
        var (page, state, video) = await OpenAsync(t);
        var bus = await t.Env.Labels.AddAsync("bus", "#00ff00");
        // The page has already loaded its labels, so bus is added to the state's list as well, and
        // the 2 key then picks it.
        state.Labels.Add(bus);
        var player = page.FindComponent<VideoPlayer>();
        await player.InvokeAsync(player.Instance.OnMediaReady);

        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("2", false, false));
        Assert.Equal("bus", state.SelectedLabel?.Name);
        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("b", false, false));
        Assert.Equal(EditorTool.Box, state.Tool);

        var canvas = page.Find("svg.vl-canvas");
        await canvas.TriggerEventAsync("onpointerdown", new PointerEventArgs { OffsetX = 100, OffsetY = 50, Button = 0, PointerId = 1 });
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointermove", new PointerEventArgs { OffsetX = 160, OffsetY = 90, PointerId = 1 });
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointerup", new PointerEventArgs { OffsetX = 160, OffsetY = 90, PointerId = 1 });
        var track = Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));
        Assert.Equal(bus.Id, track.LabelId);
        var box = (BoxGeometry)GeometryJson.Deserialize(ShapeType.Box, track.Keyframes[0].GeometryJson);
        // With canvas and video both 640 wide, the drag from (100, 50) to (160, 90) stores a 60 by
        // 40 box at the press point.
        Assert.Equal((100d, 50d, 60d, 40d), (box.X, box.Y, box.W, box.H));

        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("z", false, true));
        Assert.Empty(await t.Env.Annotations.GetTracksAsync(video.Id));
        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("y", false, true));
        Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));

        await player.InvokeAsync(() => player.Instance.OnDisplayedTime(40.5 / 30));
        // Shift+ArrowRight steps 10 frames from 40 to 50. The following ArrowLeft still counts
        // from frame 40 and gives 39.5 / 30 s, because no displayed-time report followed the first
        // seek.
        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("ArrowRight", true, false));
        Assert.Equal(50.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);
        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("ArrowLeft", false, false));
        Assert.Equal(39.5 / 30, (double)Calls(t, "seek").Last()[1]!, 9);
    }

    [Fact]
    public async Task Free_tier_video_longer_than_ten_seconds_shows_the_locked_band_and_refuses_drawing_past_it()
    {
        await using var t = new UiTest();
        // 600 frames at 30 fps is 20 seconds, twice the free tier's 10.
        var (page, state, video) = await OpenAsync(t, frames: 600);
        var player = page.FindComponent<VideoPlayer>();
        await player.InvokeAsync(player.Instance.OnMediaReady);
        await t.Env.Annotations.CreateTrackAsync(video.Id, state.Labels[0].Id, ShapeType.Box, 0, new BoxGeometry { W = 10, H = 10 });
        // The track was written directly through Env rather than the state, so the state reloads
        // and the page is told to redraw.
        await state.Annotations!.LoadAsync();
        state.NotifyAnnotationsChanged();

        // 49.917% is 299 / 599, where 599 is the last index of the 600-frame row. The locked band
        // starts there on both the ruler and the lane.
        page.WaitForAssertion(() => Assert.Equal("left:49.917%", page.Find(".vl-limit-locked").GetAttribute("style")));
        Assert.Equal("left:49.917%", page.Find(".vl-lane-locked").GetAttribute("style"));

        // Frame 400, at 13.35 s, is past the limit, so the box press is refused with a reason and
        // no track is added.
        await player.InvokeAsync(() => player.Instance.OnDisplayedTime(400.5 / 30));
        await page.InvokeAsync(() => page.Instance.OnGlobalKeyJs("b", false, false));
        await page.Find("svg.vl-canvas").TriggerEventAsync("onpointerdown", new PointerEventArgs { OffsetX = 10, OffsetY = 10, Button = 0 });
        page.WaitForAssertion(() => Assert.Contains("first 10 seconds", page.Find(".vl-upgrade-reason").TextContent));
        Assert.Single(await t.Env.Annotations.GetTracksAsync(video.Id));

        // After the reason's button is clicked, the limit chip opens the upgrade modal with the
        // whole-video item selected.
        page.Find(".vl-upgrade-actions button").Click();
        await page.Find(".vl-limit-chip").ClickAsync(new());
        Assert.Contains("Annotate whole videos", page.Find(".vl-upgrade-modal li.vl-selected").TextContent);
    }
}
