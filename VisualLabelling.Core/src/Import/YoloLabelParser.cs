using System.Globalization;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Core.Import;

public sealed record ParsedShape(int ClassId, IGeometry Geometry);

/// Reads back the YOLO-family label files this project writes (and compatible ones from other
/// tools): coordinates normalised to the image, space-separated, tasks detection / segment / pose.
public static class YoloLabelParser
{
    /// Frame number from a label file's base name. Accepts names that end in a separator and a
    /// digit run: "video_000123.txt", "video-123.txt".
    public static int? FrameIndexFromFileName(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var end = stem.Length;
        var start = end - 1;
        while (start >= 0 && char.IsAsciiDigit(stem[start]))
        {
            start--;
        }

        // A digit run must be preceded by '_' or '-'. "clip_007" gives 7, while "12" with nothing
        // before it and "shot12" give null.
        if (start == end - 1 || start < 0 || stem[start] is not ('_' or '-'))
        {
            return null; // no digit run, nothing before the digits, or digits attached to a word ("shot12")
        }

        // This can still fail when the digit run is too long for an int, and then the name counts
        // as having no frame.
        return int.TryParse(stem[(start + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            ? index
            : null;
    }

    /// Parses YOLO label text. Lines that don't fit the task (wrong point count, not enough pose
    /// values) are counted in skippedLines and dropped rather than guessed at.
    public static List<ParsedShape> Parse(string content, YoloTask task, int imageWidth, int imageHeight, out int skippedLines)
    {
        var shapes = new List<ParsedShape>();
        skippedLines = 0;

        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Every task needs the class id plus at least four values, so shorter lines are
            // rejected before any task-specific check.
            if (parts.Length < 5 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var classId))
            {
                skippedLines++;
                continue;
            }

            var values = new double[parts.Length - 1];
            var allParsed = true;
            // Stops at the first value that fails to parse, and the whole line is then dropped.
            for (var i = 1; i < parts.Length && allParsed; i++)
            {
                allParsed = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i - 1]);
            }

            if (!allParsed)
            {
                skippedLines++;
                continue;
            }

            var geometry = task switch
            {
                YoloTask.Detect => ParseBox(values, imageWidth, imageHeight),
                YoloTask.Segment => ParsePolygon(values, imageWidth, imageHeight),
                YoloTask.Pose => ParsePose(values, imageWidth, imageHeight),
                _ => null
            };

            if (geometry is null)
            {
                skippedLines++;
                continue;
            }

            shapes.Add(new ParsedShape(classId, geometry));
        }

        return shapes;
    }

    private static IGeometry? ParseBox(double[] values, int width, int height)
    {
        if (values.Length < 4)
        {
            return null;
        }

        // Converts a normalised centre and size to a top-left pixel box. With x 0.5, w 0.2 on a
        // 1000-wide image, X is 400 and W is 200.
        double xc = values[0] * width, yc = values[1] * height, bw = values[2] * width, bh = values[3] * height;
        // A box of zero or negative size is rejected and counted as a skipped line.
        return bw <= 0 || bh <= 0 ? null : new BoxGeometry { X = xc - bw / 2, Y = yc - bh / 2, W = bw, H = bh };
    }

    private static IGeometry? ParsePolygon(double[] values, int width, int height)
    {
        // Fewer than 3 points is no polygon; an odd value count is a broken line.
        if (values.Length < 6 || values.Length % 2 != 0)
        {
            return null;
        }

        var points = new List<PointD>(values.Length / 2);
        for (var i = 0; i + 1 < values.Length; i += 2)
        {
            points.Add(new PointD(values[i] * width, values[i + 1] * height));
        }

        return new PolygonGeometry { Points = points };
    }

    private static IGeometry? ParsePose(double[] values, int width, int height)
    {
        // Pose is a box of four values followed by triplets of x, y and visibility. Seven values
        // give one keypoint, and 4+3k values give k keypoints. The box itself is not kept.
        if (values.Length < 7 || (values.Length - 4) % 3 != 0)
        {
            return null;
        }

        var points = new List<Keypoint>((values.Length - 4) / 3);
        for (var i = 4; i + 2 < values.Length; i += 3)
        {
            // Visibility is rounded and held to the range 0 to 2, so 1.6 becomes 2 and -1 becomes
            // 0.
            var visibility = (int)Math.Round(values[i + 2]);
            points.Add(new Keypoint(values[i] * width, values[i + 1] * height, Math.Clamp(visibility, 0, 2)));
        }

        return points.Count == 0 ? null : new KeypointsGeometry { Points = points };
    }

    /// Class names from a data.yaml, in class-id order. Only the inline list and the indented
    /// "id: name" forms of "names:" are read (what YOLO writes); anything else ends the read.
    public static List<string> ReadDataYamlNames(string dataYamlPath)
    {
        var names = new List<string>();
        if (!File.Exists(dataYamlPath))
        {
            return names;
        }

        var lines = File.ReadAllLines(dataYamlPath);
        var inBlockSequence = false;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            if (line.Length == 0 || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            if (!inBlockSequence)
            {
                var trimmed = line.TrimStart();
                if (!trimmed.StartsWith("names:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Text after "names:". An inline list such as [a, 'b'] is read at once and the
                // file is not read any further.
                var rest = trimmed[6..].Trim();
                if (rest.StartsWith('[') && rest.EndsWith(']'))
                {
                    // Commas are the only separator, so a quoted name that contains a comma is
                    // split into two.
                    foreach (var part in rest[1..^1].Split(','))
                    {
                        names.Add(part.Trim().Trim('\'', '"'));
                    }

                    return names;
                }

                // "names:" with nothing inline, or with an unbracketed value, is read as the start
                // of an indented block.
                inBlockSequence = true;
                continue;
            }

            // The block ends at the first line that is not indented.
            if (!char.IsWhiteSpace(line[0]))
            {
                break;
            }

            // YOLO writes "  0: name".
            var body = line.Trim();
            var colon = body.IndexOf(':');
            if (colon < 0)
            {
                break;
            }

            // Names are taken in file order and the ids before the colon are ignored, so a block
            // written out of order or with gaps yields shifted names.
            names.Add(body[(colon + 1)..].Trim().Trim('\'', '"'));
        }

        return names;
    }
}
