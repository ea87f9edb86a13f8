using System.Text.Json;
using System.Text.Json.Serialization;

namespace VisualLabelling.Core.Models;

/// <summary>
/// The keypoint definition of a project, serialised as-is into
/// projects.keypoint_def_json. Visibility encoding: 0 = not labelled,
/// 1 = labelled but occluded, 2 = visible.
/// </summary>
public sealed class KeypointSchema
{
    public List<string> Keypoints { get; set; } = new();

    /// <summary>Skeleton bones, as index pairs into <see cref="Keypoints"/>.</summary>
    public List<int[]> Edges { get; set; } = new();

    /// <summary>
    /// Horizontal mirror pairs, for flip augmentation.
    /// </summary>
    public List<int>? FlipIdx { get; set; }

    /// <summary>
    /// Uses camel case, so stored keys are "keypoints", "edges" and "flipIdx"; renaming a property
    /// changes the stored format.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Null, empty or whitespace-only JSON means the project has no keypoint definition and yields
    /// null rather than an empty schema.
    /// </summary>
    public static KeypointSchema? FromJson(string? json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<KeypointSchema>(json, Options);

    /// <summary>
    /// Declared after the members that use it, but a static readonly field is initialised before
    /// any static method runs, so the order is harmless.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
