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

    /// <summary>One still image of a solid colour.</summary>
    public static string Image(string folder, string name, int width = 64, int height = 48, string color = "red")
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        Run("-f", "lavfi", "-i", $"color=c={color}:size={width}x{height}", "-frames:v", "1", path);
        return path;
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
