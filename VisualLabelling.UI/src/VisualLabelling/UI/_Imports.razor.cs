using global::VisualLabelling.UI;
using global::VisualLabelling.UI.Components;
using global::VisualLabelling.UI.Layout;
using global::VisualLabelling.UI.Pages;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Net.Http.Json;
using global::Microsoft.AspNetCore.Components.Forms;
using global::Microsoft.AspNetCore.Components.Routing;
using global::Microsoft.AspNetCore.Components.Web;
using global::Microsoft.AspNetCore.Components.Web.Virtualization;
using global::Microsoft.JSInterop;
using global::Microsoft.Extensions.Validation;

namespace VisualLabelling.UI;

/// <summary>
/// Holds only the shared using directives for the Razor files; it has no behaviour of its own.
/// </summary>
public class _Imports
{
	protected void Execute()
	{
	}
}
