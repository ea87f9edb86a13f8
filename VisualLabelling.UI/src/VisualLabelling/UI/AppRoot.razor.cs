using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace VisualLabelling.UI;

/// <summary>
/// Root component that routes requests to pages found in this assembly and wraps both matched pages
/// and the not-found message in the main layout.
/// </summary>
public class AppRoot : ComponentBase
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Router>(0);
		builder.AddComponentParameter(1, "AppAssembly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::VisualLabelling.UI.AppRoot).Assembly));
		// A matched route renders through RouteView, so the page gets its route parameters and the
		// default layout.
		builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
		{
			__builder3.OpenComponent<RouteView>(3);
			__builder3.AddComponentParameter(4, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(routeData));
			__builder3.AddComponentParameter(5, "DefaultLayout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::VisualLabelling.UI.Layout.MainLayout)));
			__builder3.CloseComponent();
		}));
		// Unmatched paths still get the main layout, so the shell stays the same around the
		// not-found text.
		builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
		{
			__builder3.OpenComponent<LayoutView>(7);
			__builder3.AddComponentParameter(8, "Layout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::VisualLabelling.UI.Layout.MainLayout)));
			__builder3.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
				__builder4.AddMarkupContent(10, "<p class=\"vl-notfound\">Page not found.</p>");
			}));
			__builder3.CloseComponent();
		}));
		builder.CloseComponent();
	}
}
