using Microsoft.AspNetCore.Components;
using VisualLabelling.Core.Abstractions;

namespace VisualLabelling.UI.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Injected but not used by any code in this class.
    /// </summary>
    [Inject] private IAppHost Host { get; set; } = null!;
}
