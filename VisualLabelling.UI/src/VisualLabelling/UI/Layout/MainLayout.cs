/*
 * Renders the licence-agreement gate ahead of the routed page body on every page using this
 * layout, wiring the gate's decline event to the injected host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.UI.Components;

namespace VisualLabelling.UI.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Declining the licence agreement shuts the program down through the host.
    /// </summary>
    [Inject] private IAppHost Host { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EulaGate>(0);
        builder.AddComponentParameter(1, "OnDeclined", EventCallback.Factory.Create(this, Host.Shutdown));
        builder.CloseComponent();
        // The body is added on every render whatever the gate's state, so this layout itself never
        // waits for acceptance.
        builder.AddContent(2, Body);
    }
}
