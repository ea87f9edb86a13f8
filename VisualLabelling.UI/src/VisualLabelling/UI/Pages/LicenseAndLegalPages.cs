/*
 * Two Blazor routed pages build their markup by hand with RenderTreeBuilder. LegalPage maps its
 * route segment to an embedded markdown resource, converts it with MiniMarkdown.ToHtml each time
 * parameters are set, and renders the result as raw HTML. LicensePage shows licence state from
 * ILicenseService. Pro devices get a details card with recheck and deactivate buttons, and free
 * devices get an activation form and a list of free-tier limits. It re-renders on the service's
 * Changed event, subscribing in OnInitialized and unsubscribing in Dispose, and its three actions
 * share _busy, _message and _messageIsError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Text;

namespace VisualLabelling.UI.Pages;

/// <summary>
/// Only a segment equal to "privacy", ignoring case, selects the privacy policy, so /legal/terms or
/// /legal/EULA both show the licence agreement.
/// </summary>
[Route("/legal/{Document}")]
public class LegalPage : ComponentBase
{
    /// <summary>
    /// The initializer only applies when no value is supplied; through this route the router always
    /// fills it from the URL segment.
    /// </summary>
    [Parameter] public string Document { get; set; } = "eula";

    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Stays empty until OnParametersSet runs, so the first render after a parameter change uses
    /// the freshly converted text.
    /// </summary>
    private string _html = "";
    /// <summary>
    /// Uses the same comparison as OnParametersSet, so the heading always matches the loaded
    /// document; a null Document falls through to the licence agreement title.
    /// </summary>
    private string Title => Document?.ToLowerInvariant() == "privacy" ? "Privacy Policy" : "End User Licence Agreement";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position because the diffing step
        // compares them between renders; they must not be computed or reused.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Title);
            title.AddMarkupContent(3, " — AnnotateIX");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vl-page-narrow");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vl-project-header");
        builder.OpenElement(8, "button");
        // A relative URI, resolved against the app's base address, so it returns to the /license
        // page.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("license")));
        builder.AddMarkupContent(10, "← Back");
        builder.CloseElement();
        builder.OpenElement(11, "h1");
        builder.AddContent(12, Title);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "article");
        builder.AddAttribute(14, "class", "vl-legal");
        // MarkupString skips HTML encoding, so the converted markdown is inserted as real elements
        // rather than shown as text.
        builder.AddContent(15, new MarkupString(_html));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Manifest resource names join the assembly's root namespace, folder path and file name
        // with dots; renaming the Legal folder or files breaks this lookup.
        string resource = Document?.ToLowerInvariant() == "privacy" ? "VisualLabelling.UI.Legal.PRIVACY.md"
                                                                       : "VisualLabelling.UI.Legal.EULA.md";
        // Re-reading on every parameter change means moving from /legal/eula to /legal/privacy,
        // which can reuse this component instance, still swaps the text.
        _html = MiniMarkdown.ToHtml(ReadResource(resource));
    }

    /// <summary>The legal documents are embedded in the app, so they read the same offline.</summary>
    private static string ReadResource(string name)
    {
        using System.IO.Stream? stream = typeof(LegalPage).Assembly.GetManifestResourceStream(name);
        // A missing resource does not throw; the message is returned as the document body and
        // passes through MiniMarkdown like normal text.
        if (stream is null) return "The document could not be loaded (" + name + ").";
        using System.IO.StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}

[Route("/license")]
public class LicensePage : ComponentBase, IDisposable
{
    /// <summary>
    /// The int cast drops any fraction, so a limit of 30.9 seconds would read as 30 in the
    /// free-tier list.
    /// </summary>
    private static int FreeSeconds => (int)TierLimits.Free.MaxAnnotatableSeconds;

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILicenseService License { get; set; } = default!;

    private string _key = "";
    /// <summary>
    /// True while an awaited service call is running; it disables the input and every action button
    /// so calls cannot overlap from the UI.
    /// </summary>
    private bool _busy;
    private string? _message;
    private bool _messageIsError;

    private string MaskedKey
    {
        get
        {
            string? key = License.LicenseKey;
            // Keys over 8 characters show their first and last four, e.g. "ABCD-EFGH-IJKL-MNOP"
            // (19 characters) becomes "ABCD…MNOP"; keys of 8 or fewer are shown whole, and a null
            // key shows "—".
            return key is null || key.Length <= 8 ? License.LicenseKey ?? "—" : key[..4] + "…" + key[^4..];
        }
    }

    /// <summary>
    /// Converts the stored UTC time to the machine's local zone before formatting, e.g. "3 Mar 2025
    /// 14:05" style output.
    /// </summary>
    private string LastChecked => License.LastValidatedUtc is { } t ? $"{t.ToLocalTime():d MMM yyyy HH:mm}" : "not yet";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Licence — AnnotateIX")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vl-page-narrow");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "vl-project-header");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(9, "← Back");
        builder.CloseElement();
        builder.AddMarkupContent(10, "<h1>Licence</h1><span class=\"vl-spacer\"></span>");
        builder.OpenElement(11, "span");
        // When not Pro the null concatenates as an empty string, leaving just the base chip class.
        builder.AddAttribute(12, "class", "vl-tier-chip " + (License.IsPro ? "vl-tier-chip-pro" : null));
        builder.AddContent(13, License.IsPro ? "PRO" : "FREE");
        builder.CloseElement();
        builder.CloseElement();

        if (_message is not null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", _messageIsError ? "vl-error" : "vl-progress");
            // Clicking the banner dismisses it; the EventCallback re-renders the component after
            // the lambda runs, so no StateHasChanged call is needed.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _message = null));
            builder.AddContent(17, _message);
            builder.CloseElement();
        }

        if (License.IsPro)
        {
            // Each branch uses its own sequence range (20s, 60s, 80s, 120) so switching between
            // Pro and free layouts never matches unrelated elements in the diff.
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "vl-card-block");
            builder.AddMarkupContent(22, "<h2>AnnotateIX Pro</h2>");

            builder.OpenElement(23, "dl");
            builder.AddAttribute(24, "class", "vl-detail-list");

            builder.AddMarkupContent(25, "<dt>Licence key</dt>");
            builder.OpenElement(26, "dd");
            builder.AddAttribute(27, "class", "vl-mono");
            builder.AddContent(28, MaskedKey);
            builder.CloseElement();

            builder.AddMarkupContent(29, "<dt>Plan</dt>");
            builder.OpenElement(30, "dd");
            builder.AddContent(31, License.ServerTierName ?? "Pro");
            builder.CloseElement();

            builder.AddMarkupContent(32, "<dt>Expires</dt>");
            builder.OpenElement(33, "dd");
            builder.AddContent(34, License.ExpiresUtc is { } expires ? expires.ToLocalTime().ToString("d MMMM yyyy") : "Never (perpetual)");
            builder.CloseElement();

            builder.AddMarkupContent(35, "<dt>Last checked</dt>");
            builder.OpenElement(36, "dd");
            builder.AddContent(37, LastChecked);
            builder.CloseElement();

            builder.AddMarkupContent(38, "<dt>This device</dt>");
            builder.OpenElement(39, "dd");
            builder.AddAttribute(40, "class", "vl-mono");
            builder.AddContent(41, Environment.MachineName);
            builder.AddMarkupContent(42, " · ");
            // Assumes MachineId has at least 12 characters; Substring throws
            // ArgumentOutOfRangeException on a shorter value.
            builder.AddContent(43, License.MachineId.Substring(0, 12));
            builder.AddMarkupContent(44, "…");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "vl-upgrade-actions");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "disabled", _busy);
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recheck));
            builder.AddContent(50, "Check now");
            builder.CloseElement();
            builder.AddMarkupContent(51, "<span class=\"vl-spacer\"></span>");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "vl-danger-btn");
            builder.AddAttribute(54, "disabled", _busy);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Deactivate));
            builder.AddContent(56, "Deactivate this device");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(57, "<p class=\"vl-dim\">\r\n                Deactivating frees the seat so you can activate AnnotateIX on another machine.\r\n                This device drops back to the free tier.\r\n            </p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(60, "section");
            builder.AddAttribute(61, "class", "vl-card-block");
            builder.AddMarkupContent(62, "<h2>Activate</h2>");
            builder.AddMarkupContent(63, "<p class=\"vl-dim\">\r\n                Paste the licence key from your purchase confirmation. Activation registers this\r\n                device with the licence server; it needs an internet connection once.\r\n            </p>");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "vl-activate-row");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "class", "vl-mono");
            builder.AddAttribute(68, "placeholder", "XXXX-XXXX-XXXX-XXXX");
            // Enter in the key box calls the same Activate method as the button.
            builder.AddAttribute(69, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
            {
                if (e.Key == "Enter")
                    await Activate();
            }));
            builder.AddAttribute(70, "disabled", _busy);
            // These three calls are the hand-written form of @bind: format _key into value, write
            // each keystroke back through the binder, and tell the renderer the browser itself
            // updates "value".
            builder.AddAttribute(71, "value", BindConverter.FormatValue(_key));
            builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, value => _key = value, _key));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "class", "vl-primary");
            // Blank or whitespace-only keys keep the button disabled, as does an in-flight call.
            builder.AddAttribute(75, "disabled", _busy || string.IsNullOrWhiteSpace(_key));
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
            builder.AddContent(77, _busy ? "Activating…" : "Activate");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(80, "section");
            builder.AddAttribute(81, "class", "vl-card-block");
            builder.AddMarkupContent(82, "<h2>You are on the free tier</h2>");

            builder.OpenElement(83, "ul");
            builder.AddAttribute(84, "class", "vl-limit-list");

            builder.OpenElement(85, "li");
            builder.OpenElement(86, "strong");
            builder.AddContent(87, TierLimits.Free.MaxProjects);
            builder.AddContent(88, " project");
            builder.CloseElement();
            builder.AddContent(89, " at a time");
            builder.CloseElement();

            builder.OpenElement(90, "li");
            builder.OpenElement(91, "strong");
            builder.AddContent(92, TierLimits.Free.MaxLabels);
            builder.AddContent(93, " label");
            builder.CloseElement();
            builder.AddContent(94, " per project");
            builder.CloseElement();

            builder.OpenElement(95, "li");
            builder.AddContent(96, "Annotation limited to the ");
            builder.OpenElement(97, "strong");
            builder.AddContent(98, "first ");
            builder.AddContent(99, FreeSeconds);
            builder.AddContent(100, " seconds");
            builder.CloseElement();
            builder.AddContent(101, " of each video");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(102, "<p class=\"vl-dim\">\r\n                Everything else works in full: import any video, boxes, polygons, keypoints,\r\n                keyframe interpolation, and YOLO export.\r\n            </p>");

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "vl-upgrade-actions");
            builder.OpenElement(105, "a");
            builder.AddAttribute(106, "class", "vl-btn-primary");
            // Opens the purchase page in a new tab; rel noopener stops that tab from reaching this
            // window through window.opener.
            builder.AddAttribute(107, "href", License.PurchaseUrl);
            builder.AddAttribute(108, "target", "_blank");
            builder.AddAttribute(109, "rel", "noopener");
            builder.AddContent(110, "Get Pro");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Relative links resolve against the base address and land on LegalPage's
        // /legal/{Document} route.
        builder.AddMarkupContent(120, "<section class=\"vl-card-block\"><h2>Legal</h2>\r\n        <p class=\"vl-dim\"><a href=\"legal/eula\">End User Licence Agreement</a> ·\r\n            <a href=\"legal/privacy\">Privacy Policy</a></p></section>");

        builder.CloseElement();
    }

    /// <summary>
    /// Must stay paired with Dispose; otherwise the service keeps a reference to this page and
    /// keeps calling it after navigation.
    /// </summary>
    protected override void OnInitialized() => License.Changed += OnLicenseChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the service can raise
    /// Changed from any thread.
    /// </summary>
    private void OnLicenseChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// An empty relative URI navigates to the app's base address.
    /// </summary>
    private void GoBack() => Nav.NavigateTo("");

    private async Task Activate()
    {
        // The handler renders at its first await, so the disabled controls and "Activating…" label
        // appear while the service call is pending; the finally block clears _busy even if
        // ActivateAsync throws, and the exception still propagates.
        _busy = true;
        _message = null;
        try
        {
            ActivationOutcome outcome = await License.ActivateAsync(_key);
            _message = outcome.Message;
            _messageIsError = !outcome.Success;
            // The key is kept after a failure so the user can correct a typo instead of pasting it
            // again.
            if (outcome.Success)
                _key = "";
        }
        finally { _busy = false; }
    }

    private async Task Deactivate()
    {
        // Unlike Activate, the previous banner stays visible during the call; it is replaced only
        // after DeactivateAsync completes.
        _busy = true;
        try
        {
            await License.DeactivateAsync();
            _message = "This device has been deactivated.";
            _messageIsError = false;
        }
        finally { _busy = false; }
    }

    private async Task Recheck()
    {
        _busy = true;
        try
        {
            await License.RevalidateAsync();
            // The outcome is read back from IsPro after revalidation rather than from a return
            // value, so the banner reflects whatever state the service settled on.
            _message = License.IsPro ? "Licence confirmed." : "The licence server reports this licence is no longer valid.";
            _messageIsError = !License.IsPro;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Removes the handler added in OnInitialized.
    /// </summary>
    public void Dispose() => License.Changed -= OnLicenseChanged;
}
