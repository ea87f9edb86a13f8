/*
 * Shape kinds with explicit integer values, so an unset value means Box.
 */
namespace VisualLabelling.Core.Models;

public enum ShapeType
{
    Box = 0,
    Polygon = 1,
    Keypoints = 2,
}
