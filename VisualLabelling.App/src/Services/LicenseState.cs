namespace VisualLabelling.App.Services;

/// <summary>
/// Cached licence state.
/// </summary>
public sealed class LicenseState
{
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Holds whatever the last validation reported; reading it involves no server check.
    /// </summary>
    public bool LicenseValid { get; set; }

    public string? TierName { get; set; }

    /// <summary>Subscription expiry when known.</summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>Last successful server validation.</summary>
    public DateTime? LastValidatedUtc { get; set; }
}
