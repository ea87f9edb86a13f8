namespace VisualLabelling.Core.Export;

/// <summary>Parameters for a dataset export.</summary>
/// <param name="ExportName">Subfolder name under the project's exports directory.</param>
/// <param name="VideoIds">Videos to include; <c>null</c> means every video with shapes.</param>
public sealed record ExportOptions(
    string ExportName,
    YoloTask Task,
    double ValFraction = 0.2,
    int FrameStride = 1,
    int Seed = 42,
    IReadOnlyCollection<int>? VideoIds = null,
    SplitGranularity SplitGranularity = SplitGranularity.ContiguousChunk,
    double TestFraction = 0,
    double BackgroundFraction = 0,
    int MinFrameDifference = 0)
{
    /// <summary>The frame selection rule half of these options.</summary>
    public PlanOptions Plan => new(
        FrameStride, Seed, ValFraction, TestFraction, BackgroundFraction, SplitGranularity, MinFrameDifference);
}
