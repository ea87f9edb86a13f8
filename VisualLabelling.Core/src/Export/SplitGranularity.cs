namespace VisualLabelling.Core.Export;

/// <summary>Unit at which frames are grouped into train/val/test buckets.</summary>
public enum SplitGranularity
{
    /// <summary>Every frame is assigned to a split on its own.</summary>
    Frame,
    /// <summary>Frames are grouped into contiguous runs — all frames in a run go to
    /// the same split.</summary>
    ContiguousChunk,
    /// <summary>Each source video is split atomically — every frame from a given
    /// video lands in one split.</summary>
    Video,
}
