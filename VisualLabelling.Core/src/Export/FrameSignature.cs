using System.Collections.Generic;

namespace VisualLabelling.Core.Export;

/// <summary>
/// The identity of one frame for the purpose of finding duplicated neighbours.
/// </summary>
/// <param name="HasKeyframe">
/// Whether a keyframe lands exactly on this frame.
/// </param>
/// <param name="Shapes">
/// The shapes on this frame, each as a label id and a box.
/// </param>
public sealed record FrameSignature(
    bool HasKeyframe,
    IReadOnlyList<(int LabelId, double X, double Y, double W, double H)> Shapes);
