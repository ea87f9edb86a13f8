/*
 * Parameters for the logo: a compact flag, a size defaulting to 32, and a wordmark shown by
 * default.
 */
using Microsoft.AspNetCore.Components;

namespace VisualLabelling.UI.Components;

public partial class BrandLogo : ComponentBase
{
    [Parameter] public bool Compact { get; set; }
    [Parameter] public int Size { get; set; } = 32;
    [Parameter] public bool ShowWordmark { get; set; } = true;
}
