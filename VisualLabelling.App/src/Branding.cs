using System.IO;

namespace VisualLabelling.App;

/// <summary>Central branding strings. Folder is %AppData%\AnnotateIX.</summary>
internal static class Branding
{
    public const string ProductName = "AnnotateIX";

    /// <summary>The previous product name, migrated in place on first launch.</summary>
    private const string LegacyFolderName = "VisualLabelling";

    /// <summary>
    /// Per-user data directory (%AppData%\AnnotateIX), migrating anything left in the
    /// pre-rebrand %AppData%\VisualLabelling folder on first launch.
    /// </summary>
    private static string ResolveDataDirectory()
    {
        // Roaming application data is per user, so each Windows account gets its own settings,
        // logs and acceptance record.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dataRoot = Path.Combine(roaming, ProductName);
        var legacyRoot = Path.Combine(roaming, LegacyFolderName);

        try
        {
            // Migration runs only when the new folder is absent, so it happens at most once and
            // never touches an existing new folder.
            if (!Directory.Exists(dataRoot) && Directory.Exists(legacyRoot))
            {
                Directory.CreateDirectory(dataRoot);
                foreach (var file in Directory.GetFiles(legacyRoot))
                {
                    // Only top-level files are copied, not subfolders; overwrite false leaves any
                    // file already present untouched.
                    File.Copy(file, Path.Combine(dataRoot, Path.GetFileName(file)), overwrite: false);
                }
            }
            // Creates the folder when no legacy data existed; a no-op when it already exists.
            Directory.CreateDirectory(dataRoot);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Returned even when creation failed, so later writes into it may fail and are left to
        // their own handlers.
        return dataRoot;
    }

    /// <summary>
    /// Resolved once, on first use of Branding, so the migration check never repeats within a
    /// process.
    /// </summary>
    public static string DataDirectory { get; } = ResolveDataDirectory();

    /// <summary>Appends one line to a log file in the data directory (best effort).</summary>
    public static void Log(string fileName, string line)
    {
        try
        {
            File.AppendAllText(Path.Combine(DataDirectory, fileName), line + Environment.NewLine);
        }
        catch { /* logging must never throw */ }
    }
}
