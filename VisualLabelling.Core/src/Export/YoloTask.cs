/*
 * Lists three task kinds for export: Detect, Segment and Pose.
 */
namespace VisualLabelling.Core.Export;

public enum YoloTask
{
    Detect,
    Segment,
    Pose,
}
