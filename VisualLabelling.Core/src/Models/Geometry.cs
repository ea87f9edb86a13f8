namespace VisualLabelling.Core.Models;

/// <summary>Coordinates are always in video-pixel space, never screen space.</summary>
public readonly record struct PointD(double X, double Y);

/// <summary>
/// V is copied as-is during interpolation, never averaged.
/// </summary>
public readonly record struct Keypoint(double X, double Y, int V);

public sealed class BoxGeometry : IGeometry
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    public ShapeType ShapeType => ShapeType.Box;

    public IGeometry Clone() => new BoxGeometry { X = X, Y = Y, W = W, H = H };

    /// <summary>
    /// Returns a box with non-negative size by moving the origin to the opposite corner. X 50 with
    /// W -20 becomes X 30 with W 20.
    /// </summary>
    public BoxGeometry Normalized() =>
        new()
        {
            X = W < 0 ? X + W : X,
            Y = H < 0 ? Y + H : Y,
            W = Math.Abs(W),
            H = Math.Abs(H)
        };
}

public sealed class PolygonGeometry : IGeometry
{
    public List<PointD> Points { get; set; } = [];
    public ShapeType ShapeType => ShapeType.Polygon;

    /// <summary>
    /// The point list is copied so the clone can be edited without changing the original. The
    /// points are value types, so the copy is deep.
    /// </summary>
    public IGeometry Clone() => new PolygonGeometry { Points = [.. Points] };
}

public sealed class KeypointsGeometry : IGeometry
{
    public List<Keypoint> Points { get; set; } = [];
    public ShapeType ShapeType => ShapeType.Keypoints;

    public IGeometry Clone() => new KeypointsGeometry { Points = [.. Points] };
}
