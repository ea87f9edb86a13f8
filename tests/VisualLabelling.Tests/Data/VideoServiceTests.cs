/*
 * Imports media through the video service and checks what lands in the project folder: copied
 * clips with thumbnails, VP9 WebM proxies for codecs it does not play directly, and image folders
 * turned into numbered frames plus a proxy. Deleting a video is checked to remove its files, and a
 * folder of mixed image sizes is refused without adding a row.
 */
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Data;

public class VideoServiceTests
{
    [Fact]
    public async Task Playable_video_is_copied_with_a_thumbnail_and_delete_removes_its_files()
    {
        using var env = new TestProject();
        var project = await env.CreateAsync();
        var clip = Clips.Make(env.Root, "street.mp4", seconds: 2, fps: 10);

        var video = await env.Videos.ImportAsync(clip);
        Assert.False(video.IsProxied);
        // Two seconds at 10 fps give 20 frames; 160×120 H.264 comes from the clip generator.
        Assert.Equal((20, 10d, 160, 120, "h264"), (video.FrameCount, video.Fps, video.Width, video.Height, video.Codec));
        var media = Path.Combine(project.FolderPath, video.MediaRelativePath);
        var thumbnail = Path.Combine(project.FolderPath, video.ThumbnailRelativePath!);
        // The equal byte length shows the file was copied, not re-encoded.
        Assert.Equal(new FileInfo(clip).Length, new FileInfo(media).Length);
        Assert.True(File.Exists(thumbnail));
        // The display name is the file name without its extension.
        Assert.Equal("street", (await env.Videos.GetVideoAsync(video.Id))?.DisplayName);

        await env.Videos.DeleteAsync(video.Id);
        Assert.False(File.Exists(media));
        Assert.False(File.Exists(thumbnail));
        Assert.Empty(await env.Videos.GetVideosAsync());
    }

    [Fact]
    public async Task Unplayable_codec_gets_a_vp9_proxy()
    {
        using var env = new TestProject();
        var project = await env.CreateAsync();
        var clip = Clips.Make(env.Root, "old.avi", seconds: 1, fps: 10, codec: "mpeg4");

        // An MPEG-4 AVI is transcoded, so the media path points at a .proxy.webm and the codec and
        // frame count describe the proxy.
        var video = await env.Videos.ImportAsync(clip);
        Assert.True(video.IsProxied);
        Assert.EndsWith(".proxy.webm", video.MediaRelativePath);
        Assert.Equal(("vp9", 10), (video.Codec, video.FrameCount));
        Assert.True(File.Exists(Path.Combine(project.FolderPath, video.MediaRelativePath)));
        Assert.True(File.Exists(Path.Combine(project.FolderPath, video.ThumbnailRelativePath!)));
    }

    [Fact]
    public async Task Image_folder_becomes_numbered_frames_and_a_proxy_and_delete_removes_them()
    {
        using var env = new TestProject();
        var project = await env.CreateAsync();
        // The apostrophe in the folder name must carry through to the display name.
        var folder = Path.Combine(env.Root, "Anna's shots");
        foreach (var (name, color) in new[] { ("frame_10.png", "blue"), ("frame_2.png", "red"), ("frame_1.png", "green") })
            Clips.Image(folder, name, color: color);

        var video = await env.Videos.ImportImageFolderAsync(folder);
        // The images are 64×48, the generator's default size.
        Assert.Equal((MediaKind.ImageSequence, 3, 64, 48, "Anna's shots"), (video.MediaKind, video.FrameCount, video.Width, video.Height, video.DisplayName));
        var frames = Path.Combine(project.FolderPath, video.FramesRelativePath!);
        // Frames are renamed to six-digit, zero-based numbers.
        Assert.Equal(["000000.png", "000001.png", "000002.png"], Directory.GetFiles(frames).Select(Path.GetFileName).Order());
        // Natural order: frame_1, frame_2, frame_10.
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "frame_10.png")), File.ReadAllBytes(Path.Combine(frames, "000002.png")));
        Assert.True(File.Exists(Path.Combine(project.FolderPath, video.MediaRelativePath)));

        await env.Videos.DeleteAsync(video.Id);
        Assert.False(Directory.Exists(frames));
        // Delete removes both the frames folder and the proxy.
        Assert.False(File.Exists(Path.Combine(project.FolderPath, video.MediaRelativePath)));
    }

    [Fact]
    public async Task Image_folder_of_mixed_sizes_is_refused_naming_the_odd_file()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var folder = Path.Combine(env.Root, "burst");
        Clips.Image(folder, "a.png");
        // b.png is 48×64, unlike a.png, so the import must fail and name it.
        Clips.Image(folder, "b.png", width: 48, height: 64);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => env.Videos.ImportImageFolderAsync(folder));
        Assert.Contains("'b.png' is 48×64", error.Message);
        // A refused import leaves no video row.
        Assert.Empty(await env.Videos.GetVideosAsync());
    }
}
