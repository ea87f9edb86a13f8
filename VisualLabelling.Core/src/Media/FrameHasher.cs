using System.Globalization;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using FFMpegCore;

namespace VisualLabelling.Core.Media;

/// <summary>
/// Perceptual hashing of video frames, for duplicate-frame suppression at
/// extraction time.
/// </summary>
/// <remarks>
/// Real annotation video often holds the same frame for a second or two (a
/// camera left running with no movement). <c>mpdecimate</c> only catches
/// pixel-identical repeats, which a noise-free encode rarely produces, so a
/// "no motion" stretch can still flood out as twenty near-copies of one
/// picture. A difference hash — a 64-bit fingerprint of coarse luminance
/// gradients — is what the tool reaches for to treat "roughly the same as the
/// last kept frame" as a duplicate.
///
/// The hash is computed by ffmpeg itself, not by this process: one streaming
/// pass that scales to 9×8 grayscale and emits raw bytes, which this class
/// turns into 64-bit integers. No per-frame binary relaunch, no image library,
/// nothing extra to ship.
///
/// Standalone from the annotation schema; no Avalonia dependency.
/// </remarks>
public static class FrameHasher
{
    // 9 wide × 8 tall: comparing each row's adjacent pixels yields 8 bits, so
    // eight rows give the 64-bit hash.
    private const int HashWidth = 9;
    private const int HashHeight = 8;
    private const int BytesPerFrame = HashWidth * HashHeight;

    /// <summary>
    /// Hashes every frame of <paramref name="mediaPath"/>, keyed by source
    /// frame index (0-based).
    /// </summary>
    public static async Task<Dictionary<int, ulong>> HashAllFramesAsync(
        string mediaPath, CancellationToken ct = default)
    {
        string ffmpeg = FFMpegCore.GlobalFFOptions.Current.BinaryFolder;
        // Tries the Windows executable name first and falls back to the bare name used on other
        // platforms.
        string exe = Path.Combine(ffmpeg, "ffmpeg.exe");
        if (!File.Exists(exe))
        {
            exe = Path.Combine(ffmpeg, "ffmpeg");
        }

        // Area scaling averages each block of source pixels into one value, so small noise barely
        // moves the 9x8 result; the gray output is one byte per pixel, 72 bytes per frame.
        string[] args =
        {
            "-hide_banner", "-loglevel", "error", "-i", mediaPath,
            "-vf", $"scale={HashWidth}:{HashHeight}:flags=area,format=gray",
            "-f", "rawvideo", "-pix_fmt", "gray", "-",
        };

        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        // Process.Start returns null only when no new process was started, which is reported as a
        // failure here.
        using var process = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start ffmpeg to hash frames.");

        // Stderr is drained concurrently because ffmpeg blocks once a full stderr pipe is left
        // unread, which would stall the stdout loop below.
        var stderrTask = process.StandardError.ReadToEndAsync(ct);

        var hashes = new Dictionary<int, ulong>();
        var buffer = new byte[BytesPerFrame];
        var stream = process.StandardOutput.BaseStream;

        int frame = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int read = await ReadExactlyAsync(stream, buffer, ct);
            // A short read ends the loop, so trailing bytes that do not fill a whole 72-byte frame
            // are discarded rather than hashed.
            if (read < BytesPerFrame)
            {
                // EOF, or a partial frame we cannot hash meaningfully.
                break;
            }
            // Frame indices count only complete frames read from the pipe, starting at 0, so they
            // follow ffmpeg's decoded output order.
            hashes[frame++] = DifferenceHash(buffer);
        }

        string stderr = await stderrTask;
        await process.WaitForExitAsync(ct);
        // A non-zero exit is an error only when no frame was hashed; a run that fails partway
        // still returns the frames it produced.
        if (process.ExitCode != 0 && hashes.Count == 0)
        {
            throw new InvalidOperationException(
                $"ffmpeg could not read '{mediaPath}': {stderr}");
        }
        return hashes;
    }

    /// <summary>Reads exactly <paramref name="buffer"/>.Length bytes, or fewer at EOF.</summary>
    private static async Task<int> ReadExactlyAsync(
        Stream stream, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // A pipe read may return fewer bytes than asked, so reads repeat until the buffer is
            // full or the stream ends with 0.
            int n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Difference hash over a <see cref="HashWidth"/>×<see cref="HashHeight"/>
    /// grayscale image: bit set where a pixel is brighter than its right
    /// neighbour. Exposed for tests.
    /// </summary>
    internal static ulong DifferenceHash(byte[] pixels)
    {
        ulong hash = 0;
        int bit = 0;
        for (int row = 0; row < HashHeight; row++)
        {
            int rowStart = row * HashWidth;
            // Only 8 of the 9 columns start a comparison, each against its right neighbour, so 8
            // rows give exactly 64 bits and bit stays within 0..63.
            for (int col = 0; col < HashWidth - 1; col++)
            {
                if (pixels[rowStart + col] > pixels[rowStart + col + 1])
                {
                    hash |= 1UL << bit;
                }
                bit++;
            }
        }
        return hash;
    }

    /// <summary>Hamming distance between two hashes.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>
    /// Zero or a negative threshold disables suppression; for 5 this reads "drop frames within 5
    /// bits of the last kept one".
    /// </summary>
    public static string Describe(int minDifferentBits) =>
        minDifferentBits <= 0
            ? "off"
            : $"drop frames within {minDifferentBits.ToString(CultureInfo.InvariantCulture)} " +
              "bits of the last kept one";
}
