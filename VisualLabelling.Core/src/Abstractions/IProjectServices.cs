using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Abstractions;

/// <summary>Creates, opens and closes the one project the program works on at a time.</summary>
public interface IProjectManager
{
    ProjectInfo? Current { get; }
    event Action? CurrentChanged;
    Task<ProjectInfo> CreateAsync(string parentFolder, string name);
    Task<ProjectInfo> OpenAsync(string dbPath);
    void Close();
}

/// <summary>The videos and image folders of the open project.</summary>
public interface IVideoService
{
    Task<List<Video>> GetVideosAsync();
    Task<Video?> GetVideoAsync(int videoId);
    Task<Video> ImportAsync(string filePath, IProgress<string>? progress = null, CancellationToken ct = default);
    Task<Video> ImportImageFolderAsync(string folderPath, IProgress<string>? progress = null, CancellationToken ct = default);
    Task DeleteAsync(int videoId);
}

/// <summary>The labels (classes) of the open project.</summary>
public interface ILabelService
{
    Task<List<Label>> GetLabelsAsync();
    Task<Label> AddAsync(string name, string colorHex);
    Task UpdateAsync(Label label);
    Task DeleteAsync(int labelId);
}

/// <summary>Tracks and their keyframes, stored per video.</summary>
public interface IAnnotationService
{
    Task<List<TrackedObject>> GetTracksAsync(int videoId);
    Task<TrackedObject> CreateTrackAsync(int videoId, int labelId, ShapeType shapeType, int frameIndex, IGeometry geometry);
    Task<KeyframeAnnotation> UpsertKeyframeAsync(int trackId, int frameIndex, IGeometry geometry);
    Task DeleteKeyframeAsync(int trackId, int frameIndex);
    Task DeleteTrackAsync(int trackId);
    Task SetTrackEndAsync(int trackId, int? endFrame);
    Task SetTrackLabelAsync(int trackId, int labelId);
    Task SetKeyframeOutsideAsync(int trackId, int frameIndex, bool isOutside);
    Task SetTrackAttributeAsync(int trackId, int attributeDefinitionId, string? value);
    Task ReplaceAllKeyframesAsync(int trackId, IReadOnlyDictionary<int, IGeometry> geometryByFrame);
}

/// <summary>The per-object attribute definitions of the open project.</summary>
public interface IAttributeService
{
    Task<List<AttributeDefinition>> GetDefinitionsAsync();
    Task<AttributeDefinition> AddAsync(AttributeDefinition definition);
    Task UpdateAsync(AttributeDefinition definition);
    Task DeleteAsync(int definitionId);
}
