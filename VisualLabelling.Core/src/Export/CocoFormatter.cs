using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>
/// The COCO export model. Property names follow the COCO specification;
/// extensions such as attributes are carried in additional keys (ignored by
/// tooling that is not interested in them).
/// </summary>
public sealed class CocoDataset
{
    [JsonPropertyName("info")] public CocoInfo Info { get; set; } = new();
    [JsonPropertyName("licenses")] public List<object> Licenses { get; set; } = new();
    [JsonPropertyName("images")] public List<CocoImage> Images { get; set; } = new();
    [JsonPropertyName("annotations")] public List<CocoAnnotation> Annotations { get; set; } = new();
    [JsonPropertyName("categories")] public List<CocoCategory> Categories { get; set; } = new();
}

public static class CocoFormatter
{
    /// <summary>
    /// Never-ignore writes null members as explicit JSON nulls, so optional keys such as
    /// segmentation, keypoints and attributes are always present.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static string Serialize(CocoDataset dataset) =>
        JsonSerializer.Serialize(dataset, SerializerOptions);

    /// <summary>
    /// Categories: contiguous ids (labels may be non-contiguous at export
    /// time). For bone sets (keypoints_schema) the keypoints and skeleton
    /// follow (1-based), producing a valid COCO pose dataset.
    /// </summary>
    public static List<CocoCategory> BuildCategories(
        List<Label> labels, Dictionary<int, int> classIds) =>
        labels.Select(label =>
        {
            var schema = KeypointSchema.FromJson(label.KeypointSchemaJson);
            return new CocoCategory
            {
                Id = classIds[label.Id] + 1,
                Name = label.Name,
                Keypoints = schema?.Keypoints.ToList(),
                // COCO indices are 1-based.
                Skeleton = schema?.Edges.Select(e =>
                    e.Select(i => i + 1).ToList()).ToList()
            };
        }).ToList();

    /// <summary>
    /// Converts a geometry to COCO notation (image pixels, origin top-left).
    /// The area is that of the clamped bounding box, for polygons the shoelace
    /// area. Returns null if the shape becomes degenerate when clamped to the
    /// image (e.g. a fully offscreen point).
    /// </summary>
    public static CocoAnnotation? TryBuildAnnotation(
        int id, int imageId, int categoryId, IGeometry geometry,
        int imageWidth, int imageHeight)
    {
        // An axis-aligned box is derived for every geometry type, so shapes with no COCO
        // segmentation still get a bbox.
        var aabb = YoloFormatter.AabbOf(geometry);
        if (aabb is null) return null;

        // Both corners are clamped separately. For example, x=-10 with w=30 on a 100 px wide image
        // gives x1=0, x2=20 and w=20.
        var x1 = Math.Clamp(aabb.X, 0, imageWidth);
        var y1 = Math.Clamp(aabb.Y, 0, imageHeight);
        var x2 = Math.Clamp(aabb.X + aabb.W, 0, imageWidth);
        var y2 = Math.Clamp(aabb.Y + aabb.H, 0, imageHeight);
        var w = x2 - x1;
        var h = y2 - y1;
        // Boxes narrower or shorter than one pixel after clamping are dropped, and the caller
        // counts them as skipped.
        if (w < 1 || h < 1) return null;

        var ann = new CocoAnnotation
        {
            Id = id,
            ImageId = imageId,
            CategoryId = categoryId,
            Bbox = [Round(x1), Round(y1), Round(w), Round(h)],
            Area = Round(w * h),
            IsCrowd = 0
        };

        switch (geometry)
        {
            // Polygons with fewer than three points fall through to the default case and keep only
            // bbox and area.
            case PolygonGeometry poly when poly.Points.Count >= 3:
                var flat = new List<double>(poly.Points.Count * 2);
                foreach (var point in poly.Points)
                {
                    flat.Add(Round(Math.Clamp(point.X, 0, imageWidth)));
                    flat.Add(Round(Math.Clamp(point.Y, 0, imageHeight)));
                }
                ann.Segmentation = [flat];
                // The area uses the unclamped points, so a polygon reaching outside the image can
                // have a larger area than its clamped outline.
                ann.Area = Round(PolygonArea(poly.Points));
                break;

            case BoxGeometry:
                // Box as an axis-aligned four-corner polygon.
                ann.Segmentation =
                [
                    [Round(x1), Round(y1), Round(x2), Round(y1),
                     Round(x2), Round(y2), Round(x1), Round(y2)]
                ];
                break;

            case KeypointsGeometry kp:
                var triples = new List<double>(kp.Points.Count * 3);
                int visible = 0;
                foreach (var point in kp.Points)
                {
                    triples.Add(Round(Math.Clamp(point.X, 0, imageWidth)));
                    triples.Add(Round(Math.Clamp(point.Y, 0, imageHeight)));
                    // Visibility is written unchanged, and only values above zero count toward
                    // num_keypoints.
                    triples.Add(point.V);
                    if (point.V > 0) visible++;
                }
                ann.Keypoints = triples;
                ann.NumKeypoints = visible;
                break;
        }

        return ann;
    }

    /// <summary>Track attributes as a "attributes" object (key/value pairs by
    /// attribute name). Numbers remain numeric, bools remain bools, rest strings.</summary>
    public static Dictionary<string, object?>? BuildAttributes(
        TrackedObject track, IReadOnlyDictionary<int, AttributeDefinition> definitions)
    {
        // Returning null rather than an empty object makes the attributes key serialise as null.
        if (track.AttributeValues.Count == 0) return null;
        var dict = new Dictionary<string, object?>();
        foreach (var av in track.AttributeValues)
        {
            // Values whose definition is unknown are silently left out.
            if (!definitions.TryGetValue(av.AttributeDefinitionId, out var def)) continue;
            // If two values have the same definition name, the later one wins.
            dict[def.Name] = def.ValueType switch
            {
                AttributeValueType.Bool => string.Equals(av.Value, "true", StringComparison.OrdinalIgnoreCase),
                AttributeValueType.Number => double.TryParse(av.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var n) ? n : (object?)av.Value,
                _ => av.Value
            };
        }
        return dict.Count == 0 ? null : dict;
    }

    /// <summary>Shoelace area (always positive, regardless of orientation).</summary>
    private static double PolygonArea(List<PointD> points)
    {
        double sum = 0;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            sum += points[j].X * points[i].Y - points[i].X * points[j].Y;
        return Math.Abs(sum) / 2.0;
    }

    private static double Round(double value) => Math.Round(value, 2);
}
