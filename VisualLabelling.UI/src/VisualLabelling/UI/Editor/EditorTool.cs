namespace VisualLabelling.UI.Editor;

/// <summary>What a pointer press on the canvas does.</summary>
public enum EditorTool
{
    Select,
    Box,
    Polygon,
    Keypoints,
}
