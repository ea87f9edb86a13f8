using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;

namespace VisualLabelling.App.Services;

/// <summary>
/// The licensing flow (implements <see cref="ILicenseService"/>): a licence key
/// creates an activation for this device over <c>/api/v1/licenses/activate</c>,
/// Pro is unlocked while the licence is valid, and the status is revalidated
/// against <c>/api/v1/licenses/validate</c> once the last check is older than
/// <see cref="RevalidateAfterDays"/> days. A once-validated licence keeps Pro for
/// <see cref="OfflineGraceDays"/> days without a server check.
///
/// Machine fingerprint is the MachineGuid (SHA-256 truncated), sent as the
/// device identity instead of the raw GUID.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    public const string ProductSlug = "annotateix";

    /// <summary>Revalidate against the server once the last check is older than this.</summary>
    public const int RevalidateAfterDays = 7;

    /// <summary>A once-validated licence keeps Pro for this long offline.</summary>
    public const int OfflineGraceDays = 14;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly AppSettingsService _settings;
    private readonly string _statePath = Path.Combine(Branding.DataDirectory, "license.json");
    private LicenseState _state;

    /// <summary>Raised when the cached licence status changes (activate / deactivate / revalidate).</summary>
    public event Action? Changed;

    public LicenseService(AppSettingsService settings)
    {
        _settings = settings;
        MachineId = ReadMachineId();
        _state = LoadState();
    }

    // ---- ILicenseService ---------------------------------------------------

    public string MachineId { get; }

    public string PurchaseUrl => _settings.Current.PurchaseUrl;

    /// <summary>
    /// Pro needs a stored key, a valid flag and an unexpired grace window. A state with no
    /// LastValidatedUtc never counts as expired here; NeedsRevalidation treats it as stale instead.
    /// </summary>
    public LicenseTier Tier =>
        _state is { LicenseKey: not null, LicenseValid: true } && !OfflineGraceExpired
            ? LicenseTier.Pro
            : LicenseTier.Free;

    public TierLimits Limits => TierLimits.For(Tier);

    public bool IsPro => Tier == LicenseTier.Pro;

    public string? LicenseKey => _state.LicenseKey;

    public string? ServerTierName => _state.TierName;

    public DateTime? ExpiresUtc => _state.ExpiresUtc;

    public DateTime? LastValidatedUtc => _state.LastValidatedUtc;

    /// <summary>True when a once-valid licence has gone too long without a server check.</summary>
    public bool OfflineGraceExpired =>
        _state.LastValidatedUtc is { } at && DateTime.UtcNow - at > TimeSpan.FromDays(OfflineGraceDays);

    public int? OfflineGraceDaysRemaining
    {
        get
        {
            if (_state is { LicenseKey: null } or { LicenseValid: false }
                || _state.LastValidatedUtc is not { } at)
            {
                return null;
            }
            var remaining = TimeSpan.FromDays(OfflineGraceDays) - (DateTime.UtcNow - at);
            // Partial days round up, so 14 days minus 10.5 elapsed leaves 3.5 and reports 4. An
            // overdue window reports 0, never a negative number.
            return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
        }
    }

    /// <summary>
    /// A missing LastValidatedUtc counts as stale, so such a state is checked at the next startup.
    /// </summary>
    private bool NeedsRevalidation =>
        _state is { LicenseKey: not null, LicenseValid: true } &&
        (_state.LastValidatedUtc is not { } at || DateTime.UtcNow - at > TimeSpan.FromDays(RevalidateAfterDays));

    public async Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
        {
            return new ActivationOutcome(false, "Enter a licence key.");
        }

        try
        {
            using var http = CreateClient();
            var response = await http.PostAsJsonAsync(
                "api/v1/licenses/activate",
                new
                {
                    licenseKey,
                    machineFingerprint = MachineId,
                    machineName = Environment.MachineName,
                    machineUser = Environment.UserName,
                    productSlug = ProductSlug,
                },
                ct);
            // The body is read whatever the status code, because failures come back as Success =
            // false with a Reason.
            var body = await response.Content.ReadFromJsonAsync<ActivateResponse>(ct);
            if (body is null)
            {
                // The status code is included because there is no server reason to show.
                return new ActivationOutcome(false, $"Unexpected response from the licence server ({(int)response.StatusCode}).");
            }
            if (!body.Success)
            {
                return new ActivationOutcome(false, ReasonText(body.Reason));
            }

            // The activation itself doesn't carry dates/tier — pull the status
            // once for those, then store the whole thing as "validated now".
            var status = await TryValidateAsync(http, licenseKey, ct);
            // The key is stored even when the status call failed, leaving tier and expiry null.
            // LastValidatedUtc is still set, so the offline grace window starts now.
            _state.LicenseKey = licenseKey;
            _state.LicenseValid = true;
            _state.TierName = status?.Tier;
            _state.ExpiresUtc = status?.ExpiresAtUtc;
            _state.LastValidatedUtc = DateTime.UtcNow;
            SaveState();
            Changed?.Invoke();

            return new ActivationOutcome(
                true,
                body.AlreadyActivated
                    ? "This device was already activated — Pro restored."
                    : "AnnotateIX Pro activated.");
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return new ActivationOutcome(false, "Could not reach the licence server: " + ex.Message);
        }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var key = _state.LicenseKey;
        if (key is not null)
        {
            try
            {
                using var http = CreateClient();
                // The response is ignored; the local state is cleared below either way.
                await http.PostAsJsonAsync(
                    "api/v1/licenses/deactivate",
                    new { licenseKey = key, machineFingerprint = MachineId },
                    ct);
            }
            catch (Exception ex) when (IsTransport(ex))
            {
                // Best effort — still clear locally so Pro is off on this device.
            }
        }

        // A fresh state has no key, so Tier is Free and no background revalidation follows.
        _state = new LicenseState();
        SaveState();
        Changed?.Invoke();
    }

    /// <summary>
    /// Refresh cached status from the server. The server's answer replaces the
    /// cached validity, tier and expiry; an unreachable server leaves it untouched
    /// (the offline grace window covers genuinely-offline machines).
    /// </summary>
    public async Task RevalidateAsync(CancellationToken ct = default)
    {
        var key = _state.LicenseKey;
        // An invalid or missing licence is never rechecked here; within this class only
        // ActivateAsync sets LicenseValid back to true.
        if (key is null || !_state.LicenseValid)
        {
            return;
        }
        try
        {
            using var http = CreateClient();
            var status = await TryValidateAsync(http, key, ct);
            if (status is null)
            {
                return; // unreachable — keep cached state
            }
            // If the server reports Valid = false, Tier drops to Free at once, and later
            // revalidations stop because of the guard above.
            _state.LicenseValid = status.Valid;
            _state.TierName = status.Tier;
            _state.ExpiresUtc = status.ExpiresAtUtc;
            _state.LastValidatedUtc = DateTime.UtcNow;
            SaveState();
            Changed?.Invoke();
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            // Transient — ignore.
        }
    }

    /// <summary>Fire-and-forget revalidation once the last check is stale. Called at startup.</summary>
    public void RevalidateInBackground()
    {
        if (!NeedsRevalidation)
        {
            return;
        }
        // The task is not awaited, so Changed may be raised on a thread-pool thread. Subscribers
        // touching UI must marshal back themselves. The catch-all stops a failure from going
        // unobserved.
        _ = Task.Run(async () =>
        {
            try { await RevalidateAsync(); }
            catch (Exception ex) { App.LogInfo("Licence revalidation failed: " + ex.Message); }
        });
    }

    // ---- server plumbing ---------------------------------------------------

    private HttpClient CreateClient() => new()
    {
        BaseAddress = new Uri(_settings.Current.LicenseServerUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static async Task<LicenseStatusResponse?> TryValidateAsync(
        HttpClient http, string key, CancellationToken ct)
    {
        var response = await http.PostAsJsonAsync(
            "api/v1/licenses/validate",
            new { licenseKey = key, productSlug = ProductSlug },
            ct);
        // Any non-success status is treated like an unreachable server. Callers keep or partially
        // store their state rather than marking the licence invalid.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<LicenseStatusResponse>(ct)
            : null;
    }

    /// <summary>
    /// Only these exception types become user messages or are ignored. Anything else propagates to
    /// the caller of ActivateAsync, DeactivateAsync or RevalidateAsync. A UriFormatException comes
    /// from a malformed LicenseServerUrl in CreateClient, and the 15-second timeout surfaces as a
    /// TaskCanceledException.
    /// </summary>
    private static bool IsTransport(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or UriFormatException
            or InvalidOperationException or JsonException;

    /// <summary>
    /// Unrecognised server reasons are shown verbatim rather than dropped.
    /// </summary>
    private static string ReasonText(string? reason) => reason switch
    {
        null or "" => "Activation failed.",
        "NotFound" => "Licence key not found — check for typos.",
        "ProductMismatch" => "That licence key is for a different product.",
        "Revoked" => "This licence has been revoked.",
        "Suspended" => "This licence is suspended — please contact support.",
        "Cancelled" => "This licence has been cancelled.",
        "Inactive" => "This licence is not active.",
        "Expired" => "This licence has expired.",
        "MaxActivationsReached" => "This licence is already on the maximum number of devices. Deactivate another device first.",
        _ => "Activation failed: " + reason + ".",
    };

    /// <summary>
    /// A stable fingerprint of this Windows install: the machine GUID
    /// (<c>HKLM\SOFTWARE\Microsoft\Cryptography</c>), or machine and user name
    /// when it can't be read, folded into an irreversible hash.
    /// </summary>
    private static string ReadMachineId()
    {
        string? machineGuid = null;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            // Fall through to the fallback below.
        }

        // The fallback fingerprint changes if the machine or user is renamed, which makes the
        // server see a new device.
        var raw = machineGuid ?? Environment.MachineName + "|" + Environment.UserName;
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // The result is the first 32 uppercase hex characters, which is 16 of the 32 digest bytes.
        return Convert.ToHexString(hash)[..32];
    }

    private LicenseState LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                // A file containing JSON null also yields a fresh state. Exceptions other than IO
                // and JSON errors propagate out of the constructor.
                return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_statePath), JsonOptions) ?? new LicenseState();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Corrupt cache — start fresh rather than blocking launch.
        }
        return new LicenseState();
    }

    private void SaveState()
    {
        try
        {
            // On an IO failure the in-memory state stays in effect for this session only. The next
            // launch loads the older file.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_state, JsonOptions));
        }
        catch (IOException ex)
        {
            App.LogInfo("Could not save licence state: " + ex.Message);
        }
    }

    // ---- wire contracts ----------------------------------------------------

    private sealed record ActivateResponse(
        bool Success,
        string? Reason,
        bool AlreadyActivated,
        int ActiveActivations,
        int MaxActivations,
        Guid? ActivationId);

    private sealed record LicenseStatusResponse(
        bool Valid,
        string Status,
        string? Reason,
        string? ProductSlug,
        string? Tier,
        string? BillingModel,
        string? RecurringInterval,
        DateTime? ExpiresAtUtc,
        int MaxActivations,
        int ActiveActivations);
}
