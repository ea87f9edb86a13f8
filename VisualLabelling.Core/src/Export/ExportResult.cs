namespace VisualLabelling.Core.Export;

/// <summary>Outcome of a completed export.</summary>
/// <param name="SkippedShapes">Shapes carrying a label outside the classes list (omitted).</param>
public sealed record ExportResult(
    string OutputDirectory,
    int TrainImages,
    int ValImages,
    int SkippedShapes,
    int TestImages = 0,
    int BackgroundImages = 0);
