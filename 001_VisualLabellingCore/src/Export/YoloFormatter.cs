using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Export;

/// <summary>Shape arithmetic shared by the dataset writers.</summary>
public static class YoloFormatter
{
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
}
