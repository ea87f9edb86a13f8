namespace VisualLabelling.Core.Import;

/// <summary>What the dialog shows before anything is committed.</summary>
public sealed record ImportPreview(
    List<int> ClassIds,
    List<string> Names,
    int FileCount)
{
    /// <summary>Falls back to a generic label when no name is known for this id.</summary>
    public string NameFor(int classId) =>
        classId >= 0 && classId < Names.Count ? Names[classId] : $"class {classId}";
}

/// <summary>
/// Counts are tallies for the whole import; Warnings carries the per-item messages.
/// </summary>
public sealed record ImportResult(
    int FilesRead,
    int ObjectsCreated,
    int LinesSkipped,         // malformed / empty lines
    int FramesOutsideLicence, // beyond the licence's length cap
    List<string> Warnings);

/// <summary>
/// Current counts progress within the named phase, out of Total.
/// </summary>
public sealed record ImportProgress(string Phase, int Current, int Total);
