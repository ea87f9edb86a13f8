namespace VisualLabelling.Core.Export;

/// TestFraction: 0 = no test split. BackgroundFraction: 0 = drop background frames.
/// MinFrameDifference: 0 disables (default).
public sealed record CocoExportOptions(
    string ExportName,
    double ValFraction = 0.2,
    int FrameStride = 1,
    int Seed = 42,
    IReadOnlyCollection<int>? VideoIds = null,
    SplitGranularity SplitGranularity = SplitGranularity.ContiguousChunk,
    double TestFraction = 0,
    double BackgroundFraction = 0,
    int MinFrameDifference = 0)
{
    /// The split and thinning settings of this export, in one bundle.
    public PlanOptions Plan => new(FrameStride, Seed, ValFraction, TestFraction, BackgroundFraction, SplitGranularity, MinFrameDifference);
}
