namespace VisualLabelling.Core.Models;

/// <summary>
/// Per-shape-type spatial payload of an annotation.
/// </summary>
public interface IGeometry
{
    /// <summary>
    /// Tells which concrete geometry type this payload is.
    /// </summary>
    ShapeType ShapeType { get; }

    /// <summary>
    /// Returns IGeometry, so callers cast to reach the concrete type.
    /// </summary>
    IGeometry Clone();
}
