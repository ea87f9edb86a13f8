using System.Collections.Generic;

namespace VisualLabelling.Core.Export;

/// <summary>
/// The identity of one frame for the purpose of finding duplicated neighbours.
/// </summary>
/// <param name="HasKeyframe">
/// Whether a keyframe lands exactly on this frame.
/// </param>
/// <param name="Shapes">
/// The shapes on this frame, each as its track id and its box's centre and size, as fractions of
/// the frame.
/// </param>
public sealed record FrameSignature(
    bool HasKeyframe,
    IReadOnlyList<(int TrackId, double CentreX, double CentreY, double W, double H)> Shapes);
