using VisualLabelling.Core.Licensing;

namespace VisualLabelling.Core.Abstractions;

/// <summary>What an activation attempt came to, with the message the licence page shows.</summary>
public sealed record ActivationOutcome(bool Success, string Message);

/// <summary>The licence tier of this device and the calls that change it.</summary>
public interface ILicenseService
{
    TierLimits Limits { get; }
    bool IsPro { get; }
    string? LicenseKey { get; }
    string? ServerTierName { get; }
    DateTime? ExpiresUtc { get; }
    DateTime? LastValidatedUtc { get; }
    string MachineId { get; }
    string PurchaseUrl { get; }

    /// <summary>Raised when the cached licence status changes.</summary>
    event Action? Changed;

    Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default);
    Task DeactivateAsync(CancellationToken ct = default);
    Task RevalidateAsync(CancellationToken ct = default);
}
