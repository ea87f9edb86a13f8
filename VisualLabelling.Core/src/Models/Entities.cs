using System.Text.Json;

namespace VisualLabelling.Core.Models;

public class Project
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}

public class Video
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string DisplayName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string MediaRelativePath { get; set; } = "";
    public MediaKind MediaKind { get; set; }
    public string? FramesRelativePath { get; set; }
    public string Codec { get; set; } = "";

    /// <summary>
    /// True when the video was carried in H.264/Main (CRF 18), because its codec cannot be decoded
    /// in the browser (AV1, HEVC, ProRes, ...). Frames and export always come from the proxy so
    /// playback, annotations and export stay perfectly aligned.
    /// </summary>
    public bool IsProxied { get; set; }
    public double Fps { get; set; }
    public int FrameCount { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }

    /// <summary>
    /// True when the clip is not on an exact constant-frame-rate grid. Playback always uses the
    /// extracted frame sequence at the rounded nominal rate, so labels can still drift against
    /// wall-clock time for over-standard-rate material (above 60 fps, phone slow motion).
    /// </summary>
    public bool IsVfrSource { get; set; }

    public string? ThumbnailRelativePath { get; set; }

    public List<TrackedObject> Tracks { get; set; } = [];
}

public class Label
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string Name { get; set; } = "";
    public string ColorHex { get; set; } = "#00c48a";
    public int SortOrder { get; set; }
    public string? KeypointSchemaJson { get; set; }
}

public class AttributeDefinition
{
    public int Id { get; set; }
    public int ProjectId { get; set; }

    /// <summary>Null = applies to every label (reID attributes such as gender).</summary>
    public int? LabelId { get; set; }

    public string Name { get; set; } = "";
    public AttributeValueType ValueType { get; set; }
    public string? OptionsJson { get; set; }
    public string? DefaultValue { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Empty, whitespace-only or malformed JSON returns an empty list and never throws.
    /// </summary>
    public List<string> Options()
    {
        if (string.IsNullOrWhiteSpace(OptionsJson)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<string>>(OptionsJson) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Options are trimmed and blank ones removed before saving, so Options() never returns an
    /// empty string.
    /// </summary>
    public void SetOptions(IEnumerable<string> options) =>
        OptionsJson = JsonSerializer.Serialize(options.Select(o => o.Trim()).Where(o => o.Length > 0).ToList());
}

public class AttributeValue
{
    public int Id { get; set; }
    public int AttributeDefinitionId { get; set; }
    public int TrackedObjectId { get; set; }
    public string Value { get; set; } = "";
}

/// <summary>
/// A track is one object followed through a video. Its shape at any frame comes from its keyframes
/// through InterpolationEngine.
/// </summary>
public class TrackedObject
{
    public int Id { get; set; }
    public int VideoId { get; set; }
    public int LabelId { get; set; }
    public int TrackNumber { get; set; }
    /// <summary>
    /// ShapeType decides how every keyframe's GeometryJson is deserialized, so all keyframes of a
    /// track must hold that same shape kind.
    /// </summary>
    public ShapeType ShapeType { get; set; }

    /// <summary>
    /// Last frame where the object is visible. Guards interpolation against extrapolating
    /// past where the object actually was.
    /// </summary>
    public int? EndFrame { get; set; }
    public Label Label { get; set; } = null!;
    public List<KeyframeAnnotation> Keyframes { get; set; } = [];
    public List<AttributeValue> AttributeValues { get; set; } = [];
}

/// <summary>
/// A keyframe stores one explicit shape for a track at FrameIndex. Frames between keyframes are
/// interpolated.
/// </summary>
public class KeyframeAnnotation
{
    public int Id { get; set; }
    public int TrackedObjectId { get; set; }
    public int FrameIndex { get; set; }
    public string GeometryJson { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// When set, the object is hidden from this frame until the next keyframe, and the stored
    /// geometry is ignored.
    /// </summary>
    public bool IsOutside { get; set; }
}
