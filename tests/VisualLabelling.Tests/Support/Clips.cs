using System.Diagnostics;

namespace VisualLabelling.Tests.Support;

/// <summary>Makes small test media with the real ffmpeg.</summary>
public static class Clips
{
    /// <summary>A clip from ffmpeg's test source; the extension picks the container and codec.</summary>
    public static string Make(string folder, string name, double seconds = 1, int fps = 10,
        int width = 160, int height = 120, string source = "testsrc", string codec = "libx264")
    {
        var path = Path.Combine(folder, name);
        Run("-f", "lavfi", "-i", $"{source}=size={width}x{height}:rate={fps}", "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-c:v", codec, "-pix_fmt", "yuv420p", path);
        return path;
    }

    /// <summary>One still image: a solid colour, or another ffmpeg test source.</summary>
    public static string Image(string folder, string name, int width = 64, int height = 48, string color = "red", string source = "color")
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var input = source == "color" ? $"color=c={color}:size={width}x{height}" : $"{source}=size={width}x{height}";
        Run("-f", "lavfi", "-i", input, "-frames:v", "1", path);
        return path;
    }

    /// <summary>The average colour of an image, as ffmpeg scales it to one pixel.</summary>
    public static (int R, int G, int B) MeanColour(string image)
    {
        var raw = image + ".rgb";
        Run("-i", image, "-vf", "scale=1:1:flags=area", "-f", "rawvideo", "-pix_fmt", "rgb24", raw);
        var bytes = File.ReadAllBytes(raw);
        return (bytes[0], bytes[1], bytes[2]);
    }

    public static void Run(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + error);
    }
}

/// <summary>Reports on the caller's thread, so a test sees every report before the next step.</summary>
public sealed class SyncProgress(Action<VisualLabelling.Core.Export.ExportProgress> report) : IProgress<VisualLabelling.Core.Export.ExportProgress>
{
    public void Report(VisualLabelling.Core.Export.ExportProgress value) => report(value);
}
