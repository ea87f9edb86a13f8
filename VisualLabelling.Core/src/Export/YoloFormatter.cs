using System.Globalization;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>
/// Turns shapes into Ultralytics YOLO label lines: coordinates normalised to the image,
/// clamped to it, space-separated after the class id.
/// </summary>
public static class YoloFormatter
{
    /// <summary>Which shape types a task exports: Detect boxes every shape, Segment takes
    /// polygons and boxes (as rectangles), Pose keypoint objects only.</summary>
    public static bool Participates(YoloTask task, ShapeType shapeType) => task switch
    {
        YoloTask.Segment => shapeType is ShapeType.Box or ShapeType.Polygon,
        YoloTask.Pose => shapeType == ShapeType.Keypoints,
        _ => true,
    };

    /// <summary>
    /// The axis-aligned box around a shape in video pixels; null when the shape has no extent to
    /// box (no points, or only keypoints that are not labelled).
    /// </summary>
    public static BoxGeometry? AabbOf(IGeometry geometry)
    {
        IEnumerable<(double X, double Y)> points = geometry switch
        {
            BoxGeometry box => [(box.X, box.Y), (box.X + box.W, box.Y + box.H)],
            PolygonGeometry polygon => polygon.Points.Select(p => (p.X, p.Y)),
            KeypointsGeometry keypoints => keypoints.Points.Where(p => p.V > 0).Select(p => (p.X, p.Y)),
            _ => [],
        };
        var list = points.ToList();
        if (list.Count == 0) return null;
        double minX = list.Min(p => p.X), minY = list.Min(p => p.Y);
        return new BoxGeometry { X = minX, Y = minY, W = list.Max(p => p.X) - minX, H = list.Max(p => p.Y) - minY };
    }

    /// <summary>
    /// One label line for the task: <c>class cx cy w h</c> (Detect), <c>class x1 y1 …</c>
    /// (Segment), <c>class cx cy w h x y v …</c> (Pose). Null when the shape does not belong to
    /// the task or clamps to less than a pixel inside the image.
    /// </summary>
    public static string? FormatLine(YoloTask task, int classId, IGeometry geometry, int imageWidth, int imageHeight)
    {
        if (!Participates(task, geometry.ShapeType) || AabbOf(geometry) is not { } aabb) return null;
        double x1 = Math.Clamp(aabb.X, 0, imageWidth), y1 = Math.Clamp(aabb.Y, 0, imageHeight);
        double x2 = Math.Clamp(aabb.X + aabb.W, 0, imageWidth), y2 = Math.Clamp(aabb.Y + aabb.H, 0, imageHeight);
        if (x2 - x1 < 1 || y2 - y1 < 1) return null;

        var values = new List<double>();
        void Point(double x, double y)
        {
            values.Add(Math.Clamp(x, 0, imageWidth) / imageWidth);
            values.Add(Math.Clamp(y, 0, imageHeight) / imageHeight);
        }

        switch (geometry)
        {
            case PolygonGeometry polygon when task == YoloTask.Segment:
                if (polygon.Points.Count < 3) return null;
                foreach (var p in polygon.Points) Point(p.X, p.Y);
                break;
            case BoxGeometry when task == YoloTask.Segment:
                Point(x1, y1); Point(x2, y1); Point(x2, y2); Point(x1, y2);
                break;
            default:
                Point((x1 + x2) / 2, (y1 + y2) / 2);
                values.Add((x2 - x1) / imageWidth);
                values.Add((y2 - y1) / imageHeight);
                if (task == YoloTask.Pose)
                {
                    foreach (var k in ((KeypointsGeometry)geometry).Points)
                    {
                        Point(k.X, k.Y);
                        values.Add(k.V);
                    }
                }
                break;
        }

        return classId.ToString(CultureInfo.InvariantCulture) + " " +
               string.Join(" ", values.Select(v => v.ToString("0.######", CultureInfo.InvariantCulture)));
    }
}
