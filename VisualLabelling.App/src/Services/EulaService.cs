using System.IO;
using System.Text.Json;
using VisualLabelling.Core.Abstractions;

namespace VisualLabelling.App.Services;

/// <summary>
/// EULA acceptance. Per-machine — acceptance is a property of the install/user, not of a
/// project, so it lives in the shared data directory. Versioned: a revised agreement bumps
/// AgreementVersion and re-prompts.
/// </summary>
public sealed class EulaService : IEulaService
{
    /// <summary>Bump on any agreement text change.</summary>
    public const string AgreementVersion = "1.0";

    private readonly string _path = Path.Combine(Branding.DataDirectory, "eula-accepted.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private Acceptance? _accepted;

    public EulaService()
    {
        _accepted = Load();
    }

    public string CurrentVersion => AgreementVersion;

    /// <summary>
    /// Any stored version other than the current one, or no record at all, counts as not accepted.
    /// </summary>
    public bool IsAccepted => _accepted?.Version == AgreementVersion;

    public DateTime? AcceptedUtc => _accepted?.AcceptedUtc;

    public void Accept()
    {
        // The in-memory record updates before the write, so this session counts as accepted even
        // when persistence fails.
        _accepted = new Acceptance(AgreementVersion, DateTime.UtcNow, Environment.UserName);
        try
        {
            // Only IOException is caught; other write failures propagate to the caller.
            File.WriteAllText(_path, JsonSerializer.Serialize(_accepted, JsonOptions));
        }
        catch (IOException e)
        {
            // Best effort: a machine that won't persist just re-prompts next launch.
            App.LogInfo("Could not record EULA acceptance: " + e.Message);
        }
    }

    private Acceptance? Load()
    {
        try
        {
            // A missing, unreadable or malformed file gives null, which means the agreement must
            // be accepted again.
            return File.Exists(_path) ? JsonSerializer.Deserialize<Acceptance>(File.ReadAllText(_path), JsonOptions) : null;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    private sealed record Acceptance(string Version, DateTime AcceptedUtc, string User);
}
