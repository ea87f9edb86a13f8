/*
 * Sets up client-side routing for the app: a Router scans this assembly for routable components,
 * renders a matched page through RouteView inside MainLayout, and renders a short not-found
 * message inside the same layout for unmatched URLs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.UI.Layout;

namespace VisualLabelling.UI;

public class AppRoot : ComponentBase
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Router>(0);
		builder.AddComponentParameter(1, "AppAssembly", typeof(AppRoot).Assembly);
		// Found receives the matched RouteData, and any page that declares no layout of its own
		// falls back to MainLayout.
		builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => builder2 =>
		{
			builder2.OpenComponent<RouteView>(3);
			builder2.AddComponentParameter(4, "RouteData", routeData);
			builder2.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
			builder2.CloseComponent();
		}));
		builder.AddAttribute(6, "NotFound", (RenderFragment)(builder2 =>
		{
			builder2.OpenComponent<LayoutView>(7);
			builder2.AddComponentParameter(8, "Layout", typeof(MainLayout));
			builder2.AddAttribute(9, "ChildContent", (RenderFragment)(builder3 => {
				builder3.AddMarkupContent(10, "<p class=\"vl-notfound\">Page not found.</p>");
			}));
			builder2.CloseComponent();
		}));
		builder.CloseComponent();
	}
}
