// Stand-in for the licence server that the desktop host's LicenseService talks to. It answers
// api/v1/licenses/activate, validate and deactivate in the wire form LicenseService reads, makes
// no keys and always refuses: activation fails as "NotFound", validation reports the licence
// invalid. It listens on 127.0.0.1 only; point settings.json's LicenseServerUrl at it.
var app = WebApplication.Create(args);

app.MapPost("/api/v1/licenses/activate", () => new
{
    success = false,
    reason = "NotFound",
    alreadyActivated = false,
    activeActivations = 0,
    maxActivations = 0,
    activationId = (Guid?)null,
});

app.MapPost("/api/v1/licenses/validate", () => new
{
    valid = false,
    status = "NotFound",
    reason = "NotFound",
    productSlug = (string?)null,
    tier = (string?)null,
    billingModel = (string?)null,
    recurringInterval = (string?)null,
    expiresAtUtc = (DateTime?)null,
    maxActivations = 0,
    activeActivations = 0,
});

app.MapPost("/api/v1/licenses/deactivate", () => new { success = false, reason = "NotFound" });

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");
