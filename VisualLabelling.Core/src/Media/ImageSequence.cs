using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FFMpegCore;

namespace VisualLabelling.Core.Media;

/// <summary>
/// An ordered set of still images being handled as if they were a video.
/// </summary>
public sealed record ImageSequenceInfo(List<string> Files, int Width, int Height);

/// <summary>
/// Image-folder "videos" — treating a directory of consecutively-named stills
/// as a video, with no container involved.
/// </summary>
/// <remarks>
/// This is a convenience, not a media format: the resulting PNG sequence is
/// indistinguishable from one produced by extracting any other video, and
/// <see cref="Pipeline.ProjectAssembler"/> needs no second code path. The main
/// reason to want a folder-as-video at all is the intermediate download step:
/// annotation videos are most often fetched as their individual image frames
/// from a dataset, and making a video first just to extract frames again is
/// pointless.
///
/// Nothing here touches ffmpeg as an encoder. The image files are ordered and
/// written out as a concat demuxer list; ffmpeg runs once, to render that list
/// at a fixed frame rate. Dropping a folder of JPEGs into Import Video
/// therefore works with no special casing downstream — the result behaves
/// exactly as if a 25 fps video had been segmented.
///
/// Standalone from the annotation schema; no Avalonia dependency.
/// </remarks>
public static class ImageSequence
{
    /// <summary>
    /// The fixed rate an image folder is rendered at. It only stretches each
    /// image's duration in the concat list; with the sampled extraction that
    /// follows, the choice of rate has no effect on which frames are kept.
    /// </summary>
    public const double ProxyFps = 25.0;

    /// <summary>File types recognised as frames.</summary>
    public static readonly string[] SupportedExtensions =
        [".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff"];

    public static bool IsSupportedImage(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lists the frames of a folder, ordered the way they were captured.
    /// </summary>
    /// <remarks>
    /// Natural ordering matters: frames are almost always named for their
    /// capture order, and a plain ordinal sort puts <c>frame_10.jpg</c> before
    /// <c>frame_9.jpg</c>. That would scramble the sequence and throw away
    /// every tracker attribute for the whole project.
    /// </remarks>
    public static List<string> ListImages(string folder)
    {
        if (!Directory.Exists(folder))
        {
            throw new InvalidOperationException($"Folder not found: {folder}");
        }

        // Extensions are matched case-insensitively, so "IMG.JPG" is included; subfolders are not
        // searched.
        var files = Directory.GetFiles(folder)
            .Where(IsSupportedImage)
            .ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException(
                $"No images found in {folder}. Supported types: {string.Join(", ", SupportedExtensions)}.");
        }

        files.Sort(NaturalComparer.Instance);
        return files;
    }

    /// <summary>
    /// Writes a concat demuxer list rendering <paramref name="files"/> at
    /// <paramref name="fps"/>.
    /// </summary>
    public static async Task WriteConcatListAsync(
        string listPath,
        IReadOnlyList<string> files,
        double fps,
        CancellationToken ct = default)
    {
        // Formatted with the invariant culture so the decimal separator is always a dot; at 25 fps
        // this writes "0.04".
        string frameDuration = (1.0 / fps).ToString("0.######", CultureInfo.InvariantCulture);

        // The final entry is repeated without a duration, which is what tells
        // the concat demuxer how long that last frame is held for — without
        // it the last image is silently dropped.
        var sb = new StringBuilder();
        sb.Append("ffconcat version 1.0\n");
        foreach (var file in files)
        {
            // Paths are single-quoted, so a quote inside them must be escaped or the list line
            // breaks.
            sb.Append("file '").Append(Escape(file)).Append("'\n");
            sb.Append("duration ").Append(frameDuration).Append('\n');
        }
        // Reading files[^1] throws on an empty list, so callers must pass at least one file, as
        // ListImages guarantees.
        sb.Append("file '").Append(Escape(files[^1])).Append("'\n");

        await File.WriteAllTextAsync(listPath, sb.ToString(), ct);
    }

    /// <summary>
    /// Escapes a path for the concat demuxer. Inside single quotes every character, backslashes
    /// included, is literal, so a quote closes the string, is escaped, and opens it again.
    /// </summary>
    private static string Escape(string path) =>
        path.Replace("'", "'\\''");

    /// <summary>
    /// Ordinal comparison with embedded numbers compared by value, so
    /// <c>frame_2</c> precedes <c>frame_10</c>.
    /// </summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            // Nulls fall back to ordinal comparison, which sorts null before any string.
            if (a is null || b is null)
            {
                return string.CompareOrdinal(a, b);
            }

            // Compare the file name only, not the whole path: the numbering
            // that matters lives there.
            string na = Path.GetFileName(a);
            string nb = Path.GetFileName(b);

            int i = 0, j = 0;
            while (i < na.Length && j < nb.Length)
            {
                if (char.IsAsciiDigit(na[i]) && char.IsAsciiDigit(nb[j]))
                {
                    int si = i, sj = j;
                    while (i < na.Length && char.IsAsciiDigit(na[i])) i++;
                    while (j < nb.Length && char.IsAsciiDigit(nb[j])) j++;

                    // Leading zeros are dropped so "007" and "7" compare equal by value, and a
                    // digit run of any length compares without integer overflow.
                    var da = na.AsSpan(si, i - si).TrimStart('0');
                    var db = nb.AsSpan(sj, j - sj).TrimStart('0');

                    // More significant digits means the larger number.
                    if (da.Length != db.Length)
                    {
                        // Once zeros are trimmed, a longer run of digits is always the larger
                        // number: "10" has 2 digits against "9" with 1.
                        return da.Length - db.Length;
                    }

                    // Equal-length digit runs compare character by character, which matches
                    // numeric order for ASCII digits.
                    int cmp = da.SequenceCompareTo(db);
                    if (cmp != 0) return cmp;
                    continue;
                }

                // Letters compare case-insensitively, so "Frame_2" and "frame_2" order as equal
                // apart from anything that follows.
                int cc = char.ToUpperInvariant(na[i]).CompareTo(char.ToUpperInvariant(nb[j]));
                if (cc != 0) return cc;
                i++;
                j++;
            }

            // When one name is a prefix of the other, the one with fewer characters left sorts
            // first; names equal in value, such as "a01" and "a1", compare as 0.
            return (na.Length - i) - (nb.Length - j);
        }
    }
}
