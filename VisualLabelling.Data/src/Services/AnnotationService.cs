/*
 * Reads and edits a video's tracks, their keyframes and their attribute values. Each method opens
 * its own context from ProjectManager and disposes it on return, so the entities it returns are
 * detached. Some writes load rows, change them and call SaveChanges. Others use ExecuteUpdate or
 * ExecuteDelete, which run one SQL statement at once, skip the change tracker and depend on the
 * cascade rules set in LabellingDbContext.
 */
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Data.Services;

public sealed class AnnotationService(ProjectManager projects) : IAnnotationService
{
    public async Task<List<TrackedObject>> GetTracksAsync(int videoId)
    {
        await using var db = projects.CreateContext();
        // AsSplitQuery sends a separate query per included collection. A single join would repeat
        // each keyframe once for every attribute value of the same track.
        var tracks = await db.TrackedObjects
            .Where(t => t.VideoId == videoId)
            .Include(t => t.Label)
            .Include(t => t.Keyframes)
            .Include(t => t.AttributeValues)
            .AsSplitQuery()
            .ToListAsync();
        // Includes do not fix the order of child rows, so keyframes are sorted here by frame and
        // callers always see them in ascending order.
        foreach (var track in tracks) track.Keyframes.Sort((a, b) => a.FrameIndex.CompareTo(b.FrameIndex));
        return tracks;
    }

    public async Task<TrackedObject> CreateTrackAsync(int videoId, int labelId, ShapeType shapeType,
        int frameIndex, IGeometry geometry)
    {
        await using var db = projects.CreateContext();
        // The (int?) cast lets MaxAsync return null for a video with no tracks instead of
        // throwing, so the first track gets number 1. With existing numbers 1, 2 and 5, the new
        // track gets 6.
        int number = await db.TrackedObjects.Where(t => t.VideoId == videoId)
            .MaxAsync(t => (int?)t.TrackNumber) ?? 0;
        var track = new TrackedObject
        {
            VideoId = videoId,
            LabelId = labelId,
            TrackNumber = number + 1,
            ShapeType = shapeType,
            Keyframes =
            [
                new KeyframeAnnotation
                {
                    // A new track starts with one keyframe at the frame where it was drawn. EF
                    // fills in that keyframe's TrackedObjectId when it saves the track.
                    FrameIndex = frameIndex,
                    GeometryJson = GeometryJson.Serialize(geometry),
                    CreatedUtc = DateTime.UtcNow
                }
            ]
        };
        db.TrackedObjects.Add(track);
        await db.SaveChangesAsync();
        // Loads the label after saving so the returned track carries its Label, as tracks from
        // GetTracksAsync do.
        track.Label = await db.Labels.FindAsync(labelId);
        return track;
    }

    public async Task<KeyframeAnnotation> UpsertKeyframeAsync(int trackId, int frameIndex, IGeometry geometry)
    {
        await using var db = projects.CreateContext();
        var existing = await db.KeyframeAnnotations
            .FirstOrDefaultAsync(k => k.TrackedObjectId == trackId && k.FrameIndex == frameIndex);
        // Only the geometry is replaced, so CreatedUtc and IsOutside keep their earlier values.
        if (existing is not null)
        {
            existing.GeometryJson = GeometryJson.Serialize(geometry);
            await db.SaveChangesAsync();
            return existing;
        }

        var keyframe = new KeyframeAnnotation
        {
            TrackedObjectId = trackId, FrameIndex = frameIndex,
            GeometryJson = GeometryJson.Serialize(geometry), CreatedUtc = DateTime.UtcNow
        };
        db.KeyframeAnnotations.Add(keyframe);
        await db.SaveChangesAsync();
        return keyframe;
    }

    public async Task DeleteKeyframeAsync(int trackId, int frameIndex)
    {
        await using var db = projects.CreateContext();
        // Runs at once as one DELETE. A frame with no keyframe simply matches no rows.
        await db.KeyframeAnnotations
            .Where(k => k.TrackedObjectId == trackId && k.FrameIndex == frameIndex)
            .ExecuteDeleteAsync();
    }

    public async Task DeleteTrackAsync(int trackId)
    {
        await using var db = projects.CreateContext();
        // Nothing is loaded, so the database cascade removes the track's keyframes and attribute
        // values.
        await db.TrackedObjects.Where(t => t.Id == trackId).ExecuteDeleteAsync();
    }

    public async Task SetTrackEndAsync(int trackId, int? endFrame)
    {
        await using var db = projects.CreateContext();
        // Passing null writes null to EndFrame.
        await db.TrackedObjects.Where(t => t.Id == trackId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.EndFrame, endFrame));
    }

    public async Task SetTrackLabelAsync(int trackId, int labelId)
    {
        await using var db = projects.CreateContext();
        await db.TrackedObjects.Where(t => t.Id == trackId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.LabelId, labelId));
    }

    public async Task SetKeyframeOutsideAsync(int trackId, int frameIndex, bool isOutside)
    {
        await using var db = projects.CreateContext();
        await db.KeyframeAnnotations.Where(k => k.TrackedObjectId == trackId && k.FrameIndex == frameIndex)
            .ExecuteUpdateAsync(s => s.SetProperty(k => k.IsOutside, isOutside));
    }

    public async Task SetTrackAttributeAsync(int trackId, int attributeDefinitionId, string? value)
    {
        await using var db = projects.CreateContext();
        var existing = await db.AttributeValues.FirstOrDefaultAsync(v =>
            v.TrackedObjectId == trackId && v.AttributeDefinitionId == attributeDefinitionId);
        // A null or empty value removes the attribute. A non-empty value updates the existing row
        // or inserts one.
        if (string.IsNullOrEmpty(value))
        {
            if (existing is not null) db.AttributeValues.Remove(existing);
        }
        else if (existing is not null)
        {
            existing.Value = value;
        }
        else
        {
            db.AttributeValues.Add(new AttributeValue
            {
                TrackedObjectId = trackId, AttributeDefinitionId = attributeDefinitionId, Value = value
            });
        }
        await db.SaveChangesAsync();
    }

    public async Task ReplaceAllKeyframesAsync(int trackId,
        IReadOnlyDictionary<int, IGeometry> geometryByFrame)
    {
        await using var db = projects.CreateContext();
        // Only rows whose frame is a key in the dictionary get new geometry. Keys without a row
        // are ignored, and rows without a key stay as they are. With rows at frames 0, 10 and 20
        // and keys 10 and 30, only frame 10 changes.
        foreach (var row in await db.KeyframeAnnotations.Where(k => k.TrackedObjectId == trackId).ToListAsync())
            if (geometryByFrame.TryGetValue(row.FrameIndex, out var geometry))
                row.GeometryJson = GeometryJson.Serialize(geometry);
        await db.SaveChangesAsync();
    }
}
