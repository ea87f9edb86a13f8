/*
 * Holds per-user settings loaded from settings.json in the data directory, writing the defaults
 * out when that file does not exist yet. I/O errors, and on load JSON errors, are swallowed, so an
 * unreadable or malformed file falls back to defaults.
 */
using System.IO;
using System.Text.Json;

namespace VisualLabelling.App.Services;

/// <summary>
/// Per-user application settings, persisted as settings.json in the data directory.
/// </summary>
public sealed class AppSettings
{
    public string LicenseServerUrl { get; set; } = "https://license.evdavio.com";

    public string PurchaseUrl { get; set; } = "https://store.example/pricing";
}

public sealed class AppSettingsService
{
    private readonly string _path = Path.Combine(Branding.DataDirectory, "settings.json");

    public AppSettings Current { get; private set; }

    public AppSettingsService()
    {
        Current = Load();
        // Writes only when the file is absent, so an existing but malformed file is left untouched
        // rather than overwritten.
        if (!File.Exists(_path))
        {
            Save();
        }
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A JSON null literal deserialises to null, hence the fallback; properties missing
                // from the file keep their initializer defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, Options));
        }
        catch (IOException)
        {
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
