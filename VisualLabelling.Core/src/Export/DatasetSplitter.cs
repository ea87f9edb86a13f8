namespace VisualLabelling.Core.Export;

/// <summary>
/// Random train/val (and optional test) split, reproducible on the basis of a
/// seed. Granularity defines what is kept together: a single frame, a whole
/// video, or a window of consecutive frames of one video (see
/// <see cref="ChunkFrameCount"/>), so nearly identical neighbouring frames do
/// not end up on both sides of the split.
/// </summary>
public static class DatasetSplitter
{
    /// <summary>
    /// Minimum number of windows a video is cut into for
    /// <see cref="SplitGranularity.Chunk"/>, so no video ends up entirely in
    /// one split.
    /// </summary>
    public const int MinChunksPerVideo = 8;

    /// <summary>
    /// Number of (stride-sampled) frames per window: at most about one second
    /// of video, and at most <c>ceil(frameCount / MinChunksPerVideo)</c>, but
    /// never less than one.
    /// </summary>
    public static int ChunkFrameCount(int frameCount, double fps, int stride)
    {
        // At 30 fps with stride 3, ceil(30/3) gives 10 sampled frames, about one second; fps and
        // stride are floored at 1.
        int byTime = (int)Math.Ceiling(Math.Max(1.0, fps) / Math.Max(1, stride));
        // For 40 frames this is ceil(40/8)=5, so the count limit wins and the video is cut into at
        // least 8 windows.
        int byCount = (int)Math.Ceiling(Math.Max(1, frameCount) / (double)MinChunksPerVideo);
        return Math.Max(1, Math.Min(byTime, Math.Max(1, byCount)));
    }

    /// <summary>
    /// <paramref name="frames"/>: (video id, frame number, fps) of all candidate
    /// frames. The returned dictionary maps (video id, frame number) to a partition.
    ///
    /// The units are shuffled; test is filled first up to its target, then val
    /// up to its target, and the rest goes to train.
    /// </summary>
    public static Dictionary<(int VideoId, int Frame), DatasetSplit> Assign(
        IReadOnlyList<(int VideoId, int Frame, double Fps)> frames,
        SplitGranularity granularity, double valFraction, double testFraction,
        int stride, int seed)
    {
        List<List<(int VideoId, int Frame, double Fps)>> units = granularity switch
        {
            SplitGranularity.Frame => frames.Select(f => new List<(int, int, double)> { f }).ToList(),
            SplitGranularity.Video => frames.GroupBy(f => f.VideoId).Select(g => g.ToList()).ToList(),
            _ => BuildContiguousChunks(frames, Math.Max(1, stride))
        };

        var rnd = new Random(seed);
        // The shuffle depends only on the seed and the unit order, so the same input and seed give
        // the same split.
        var shuffled = units.OrderBy(_ => rnd.Next()).ToList();
        // Each fraction is capped at 0.9, and targets count frames, not units.
        int valTarget = (int)Math.Round(frames.Count * Math.Clamp(valFraction, 0.0, 0.9));
        int testTarget = (int)Math.Round(frames.Count * Math.Clamp(testFraction, 0.0, 0.9));

        var result = new Dictionary<(int, int), DatasetSplit>();
        int valTaken = 0, testTaken = 0;
        foreach (var unit in shuffled)
        {
            DatasetSplit split;
            // Units are never split, so a large unit can overshoot a target; test and val may end
            // up above their targets.
            if (testTaken < testTarget)
            {
                split = DatasetSplit.Test;
                testTaken += unit.Count;
            }
            else if (valTaken < valTarget)
            {
                split = DatasetSplit.Val;
                valTaken += unit.Count;
            }
            else
            {
                split = DatasetSplit.Train;
            }
            foreach (var f in unit) result[(f.VideoId, f.Frame)] = split;
        }
        return result;
    }

    /// <summary>
    /// Cuts the frames of each video into consecutive chunks of
    /// <see cref="ChunkFrameCount"/> frames. A gap of more than one
    /// <paramref name="stride"/> between neighbouring frames starts a new window.
    /// </summary>
    private static List<List<(int VideoId, int Frame, double Fps)>> BuildContiguousChunks(
        IReadOnlyList<(int VideoId, int Frame, double Fps)> frames, int stride)
    {
        var result = new List<List<(int, int, double)>>();
        foreach (var grp in frames.GroupBy(f => f.VideoId))
        {
            var ordered = grp.OrderBy(f => f.Frame).ToList();
            // The chunk size is based on the fps of the first frame only.
            int chunkSize = ChunkFrameCount(ordered.Count, ordered[0].Fps, stride);
            List<(int, int, double)>? current = null;
            int? prevFrame = null;
            foreach (var f in ordered)
            {
                bool startNew = current is null
                    || prevFrame is null
                    || f.Frame - prevFrame.Value > stride
                    || current.Count >= chunkSize;
                if (startNew)
                {
                    current = [];
                    result.Add(current);
                }
                current!.Add(f);
                prevFrame = f.Frame;
            }
        }
        return result;
    }
}
