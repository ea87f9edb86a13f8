/*
 * Drives an AnnotationSession over a fresh project and checks its in-memory view, its undo and
 * redo stack, and the rows it writes through the annotation repository. Each test loads the
 * session, edits one box track, and reads the database back directly to prove that undo and redo
 * reach storage, not only the session's copy.
 */
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Data;

public class AnnotationSessionTests
{
    /// <summary>
    /// A 10×10 box at the top edge; only X varies, so interpolated values are easy to read.
    /// </summary>
    private static BoxGeometry Box(double x) => new() { X = x, Y = 0, W = 10, H = 10 };

    /// <summary>
    /// Asserts exactly one visible shape at the frame and returns its X.
    /// </summary>
    private static double XAt(AnnotationSession session, int frame) =>
        ((BoxGeometry)Assert.Single(session.GetEffective(frame)).Geometry).X;

    private static async Task<(TestProject Env, AnnotationSession Session, Label Label, Video Video)> OpenAsync()
    {
        var env = new TestProject();
        await env.CreateAsync();
        var label = await env.Labels.AddAsync("car", "#ff0000");
        var video = await env.AddVideoRowAsync();
        var session = new AnnotationSession(env.Annotations, video.Id);
        // The session is loaded before any edit.
        await session.LoadAsync();
        return (env, session, label, video);
    }

    [Fact]
    public async Task Create_move_delete_keyframe_and_undo_redo_reach_the_database()
    {
        var (env, session, label, video) = await OpenAsync();
        using var _ = env;
        var track = await session.CreateTrackAsync(label.Id, ShapeType.Box, 0, Box(0));
        await session.UpsertKeyframeAsync(track, 10, Box(100));
        // Keyframes at 0 (X 0) and 10 (X 100), so frame 5 interpolates to 50.
        Assert.Equal(50, XAt(session, 5));
        Assert.Equal("Add keyframe", session.UndoDescription);

        // Writing again at an existing keyframe counts as a move, not an add, so the undo text
        // changes.
        await session.UpsertKeyframeAsync(track, 10, Box(200));
        Assert.Equal("Move shape", session.UndoDescription);
        await session.UndoAsync();
        Assert.Equal(100, XAt(session, 10));

        await session.DeleteKeyframeAsync(track, 10);
        // With keyframe 10 gone, frame 10 takes the X 0 of the only remaining keyframe.
        Assert.Equal(0, XAt(session, 10));
        await session.UndoAsync();
        await session.RedoAsync();
        // Undo, redo and undo end with keyframe 10 back at X 100, which the stored rows must show.
        await session.UndoAsync();

        var stored = Assert.Single(await env.Annotations.GetTracksAsync(video.Id));
        Assert.Equal([0, 10], stored.Keyframes.Select(k => k.FrameIndex));
        Assert.Equal(100, ((BoxGeometry)InterpolationEngine.GetEffective(stored, 10)!.Geometry).X);
    }

    [Fact]
    public async Task Keyframe_delete_keeps_an_object_without_a_keyframe_there_and_undo_keeps_the_hidden_flag()
    {
        var (env, session, label, video) = await OpenAsync();
        using var _ = env;
        var track = await session.CreateTrackAsync(label.Id, ShapeType.Box, 0, Box(0));
        // Frame 7 has no keyframe, and deleting there leaves the track in place.
        await session.DeleteKeyframeAsync(track, 7);
        Assert.Single(await env.Annotations.GetTracksAsync(video.Id));

        await session.UpsertKeyframeAsync(track, 10, Box(100));
        // Marking frame 10 outside hides the object from that frame on, so frame 12 shows nothing.
        await session.SetOutsideAsync(track, 10, true);
        await session.DeleteKeyframeAsync(track, 10);
        // Undoing the delete restores the keyframe together with its outside flag.
        await session.UndoAsync();
        Assert.True(Assert.Single(await env.Annotations.GetTracksAsync(video.Id)).Keyframes.Single(k => k.FrameIndex == 10).IsOutside);
        Assert.Empty(session.GetEffective(12));
    }

    [Fact]
    public async Task Deleted_track_comes_back_whole_on_undo_and_goes_again_on_redo()
    {
        var (env, session, label, video) = await OpenAsync();
        using var _ = env;
        var track = await session.CreateTrackAsync(label.Id, ShapeType.Box, 0, Box(0));
        await session.UpsertKeyframeAsync(track, 10, Box(100));
        await session.SetTrackEndAsync(track, 20);

        await session.DeleteTrackAsync(track);
        Assert.Empty(await env.Annotations.GetTracksAsync(video.Id));

        await session.UndoAsync();
        var restored = Assert.Single(await env.Annotations.GetTracksAsync(video.Id));
        // Undo recreates the track as a new row with a new Id, carrying its keyframes and end
        // frame.
        Assert.NotEqual(track.Id, restored.Id);
        Assert.Equal([0, 10], restored.Keyframes.Select(k => k.FrameIndex));
        Assert.Equal(20, restored.EndFrame);

        await session.RedoAsync();
        Assert.Empty(await env.Annotations.GetTracksAsync(video.Id));
        // Redo removes the track from the database and from the session's track list.
        Assert.Empty(session.Tracks);
    }

    [Fact]
    public async Task A_batch_is_one_undo_step_and_a_new_edit_clears_redo()
    {
        var (env, session, label, video) = await OpenAsync();
        using var _ = env;
        var track = await session.CreateTrackAsync(label.Id, ShapeType.Box, 0, Box(0));

        // Both upserts inside the batch share one undo step named after the batch.
        await session.RunAsBatchAsync("Paste keyframes", async () =>
        {
            await session.UpsertKeyframeAsync(track, 5, Box(5));
            await session.UpsertKeyframeAsync(track, 9, Box(9));
        });
        Assert.Equal("Paste keyframes", session.UndoDescription);

        await session.UndoAsync();
        Assert.Equal([0], (await env.Annotations.GetTracksAsync(video.Id))[0].Keyframes.Select(k => k.FrameIndex));
        Assert.True(session.CanRedo);

        // A fresh edit after an undo empties the redo stack.
        await session.UpsertKeyframeAsync(track, 3, Box(3));
        Assert.False(session.CanRedo);
        await session.UndoAsync();
        // The two undos remove keyframe 3 and then the track creation, leaving nothing to undo.
        await session.UndoAsync();
        Assert.Empty(await env.Annotations.GetTracksAsync(video.Id));
        Assert.False(session.CanUndo);
    }
}
