/*
 * Shows the licence and privacy documents and records acceptance through the injected
 * IEulaService. On initialisation it reads whether acceptance is already stored; accepting calls
 * the service and updates local state, while quitting raises OnDeclined to the parent. Both
 * documents come from embedded Markdown resources, converted to HTML once.
 */
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Text;
using VisualLabelling.UI.Layout;

namespace VisualLabelling.UI.Components;

public partial class EulaGate : ComponentBase
{
    [Inject] private IEulaService Eula { get; set; } = null!;

    /// <summary>Raised when the user declines.</summary>
    [Parameter] public EventCallback OnDeclined { get; set; }

    /// <summary>
    /// Selects which document is shown; starts on the licence.
    /// </summary>
    private Tab _tab = Tab.Eula;
    private bool _checked;
    private bool _accepted;

    /// <summary>
    /// Static caches shared by every instance, filled on first access.
    /// </summary>
    private static string? _eulaHtml;
    private static string? _privacyHtml;

    /// <summary>The licence agreement, rendered once from its embedded resource.</summary>
    private static string EulaHtml =>
        _eulaHtml ??= Render("VisualLabelling.UI.Legal.EULA.md");

    /// <summary>The privacy policy, rendered once from its embedded resource.</summary>
    private static string PrivacyHtml =>
        _privacyHtml ??= Render("VisualLabelling.UI.Legal.PRIVACY.md");

    protected override void OnInitialized() => _accepted = Eula.IsAccepted;

    private async Task AcceptAsync()
    {
        Eula.Accept();
        _accepted = true;
        await Task.CompletedTask;
    }

    private Task Quit() => OnDeclined.InvokeAsync();

    private static string Render(string resource)
    {
        using var stream = typeof(EulaGate).Assembly.GetManifestResourceStream(resource);
        // A missing resource yields this fallback text, which is cached like a real document and
        // not retried.
        if (stream is null) return "<p>The document could not be loaded.</p>";
        using var reader = new StreamReader(stream);
        return MiniMarkdown.ToHtml(reader.ReadToEnd());
    }

    private enum Tab { Eula, Privacy }
}
