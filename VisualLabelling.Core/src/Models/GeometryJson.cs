/*
 * Converts shape geometries to and from the per-shape JSON, going through private records so the
 * stored layout stays separate from the model classes. Serialize picks a record by the geometry's
 * runtime type, while Deserialize relies on the caller's shape type, because the JSON itself
 * carries no type marker.
 */
using System.Text.Json;

namespace VisualLabelling.Core.Models;

/// <summary>The per-shape JSON that ends up in labels.geometry.</summary>
public static class GeometryJson
{
    /// <summary>
    /// Property names are written camel-cased ("x", "pts", "v"), and since matching stays
    /// case-sensitive, stored JSON must use those exact names to read back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string Serialize(IGeometry geometry)
    {
        // A polygon point (3, 4) becomes the array [3, 4]; keypoints stay objects carrying
        // visibility. Unknown geometry types throw.
        return geometry switch
        {
            BoxGeometry b => JsonSerializer.Serialize(
                new BoxDto(b.X, b.Y, b.W, b.H), Options),
            PolygonGeometry p => JsonSerializer.Serialize(
                new PolyDto(p.Points.Select(pt => new[] { pt.X, pt.Y }).ToArray()), Options),
            KeypointsGeometry k => JsonSerializer.Serialize(
                new KpDto(k.Points.Select(pt => new KpPointDto(pt.X, pt.Y, pt.V)).ToArray()), Options),
            _ => throw new ArgumentOutOfRangeException(nameof(geometry)),
        };
    }

    public static IGeometry Deserialize(ShapeType shapeType, string json)
    {
        // Each polygon pair is read as a[0] and a[1], so a shorter array throws.
        return shapeType switch
        {
            ShapeType.Box => FromBox(JsonSerializer.Deserialize<BoxDto>(json, Options)!),
            ShapeType.Polygon => new PolygonGeometry
            {
                Points = JsonSerializer.Deserialize<PolyDto>(json, Options)!.Pts
                    .Select(a => new PointD(a[0], a[1])).ToList(),
            },
            ShapeType.Keypoints => new KeypointsGeometry
            {
                Points = JsonSerializer.Deserialize<KpDto>(json, Options)!.Pts
                    .Select(p => new Keypoint(p.X, p.Y, p.V)).ToList(),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(shapeType)),
        };
    }

    private static BoxGeometry FromBox(BoxDto d) => new()
    {
        X = d.X,
        Y = d.Y,
        W = d.W,
        H = d.H,
    };

    private sealed record BoxDto(double X, double Y, double W, double H);
    private sealed record PolyDto(double[][] Pts);
    private sealed record KpPointDto(double X, double Y, int V);
    private sealed record KpDto(KpPointDto[] Pts);
}
