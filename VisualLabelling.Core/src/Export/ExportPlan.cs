using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.Core.Export;

/// <summary>Options driving a dataset plan — independent of the UI's ExportOptions so planning stays
/// host-agnostic and unit-testable.</summary>
public sealed record PlanOptions(
    int FrameStride = 1,
    int Seed = 42,
    double ValFraction = 0.2,
    double TestFraction = 0.0,
    double BackgroundFraction = 0.0,
    SplitGranularity SplitGranularity = SplitGranularity.ContiguousChunk,
    // Minimum perceptual-hash distance (bits out of 64) from the previously kept frame for
    // a near-identical one to survive; 0 disables the filter. See DuplicateFrameFilter.
    int MinFrameDifference = 0);

/// <summary>One planned frame: the video, the extracted frame number, its effective annotations
/// (empty for no-label frames), and the split it was assigned.</summary>
public sealed record PlannedFrame(Video Video, int Frame, List<EffectiveAnnotation> Annotations, DatasetSplit Split)
{
    /// <summary>
    /// A frame whose annotations are all geometry without a box still counts as labelled here.
    /// </summary>
    public bool IsBackground => Annotations.Count == 0;
}

/// <summary>Result of planning a labelling dataset: which labels/classes are in scope, how frames
/// split, and which classes are actually used.</summary>
public sealed record ExportPlan(
    List<PlannedFrame> Frames,
    List<Label> Labels,
    Dictionary<int, int> ClassIds,
    HashSet<int> UsedLabelIds)
{
    /// <summary>
    /// True only when at least one planned frame landed in the test split, so a positive
    /// TestFraction that yields no test frames reports false.
    /// </summary>
    public bool UsesTest => Frames.Any(f => f.Split == DatasetSplit.Test);
    public int BackgroundCount => Frames.Count(f => f.IsBackground);

    /// <summary>
    /// Keeps the order of Labels and leaves out labels that no planned frame uses.
    /// </summary>
    public List<Label> UsedLabels => Labels.Where(l => UsedLabelIds.Contains(l.Id)).ToList();
}
