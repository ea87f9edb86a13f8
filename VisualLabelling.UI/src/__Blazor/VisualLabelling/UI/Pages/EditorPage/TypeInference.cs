using global::VisualLabelling.UI;
using global::VisualLabelling.UI.Components;
using global::VisualLabelling.UI.Editor;
using global::VisualLabelling.UI.Layout;
using global::VisualLabelling.UI.Pages;
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Threading.Tasks;
using global::Microsoft.AspNetCore.Components;
using global::Microsoft.AspNetCore.Components.Rendering;
using global::Microsoft.AspNetCore.Components.Web;

namespace __Blazor.VisualLabelling.UI.Pages.EditorPage;

/// <summary>
/// Lets the CascadingValue value type be inferred from the argument, so the call site does not need
/// to name it.
/// </summary>
internal static class TypeInference
{
	public static void CreateCascadingValue_0<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0, int __seq1, bool __arg1, int __seq2, RenderFragment __arg2)
	{
		__builder.OpenComponent<CascadingValue<TValue>>(seq);
		__builder.AddComponentParameter(__seq0, "Value", __arg0);
		__builder.AddComponentParameter(__seq1, "IsFixed", __arg1);
		__builder.AddComponentParameter(__seq2, "ChildContent", __arg2);
		__builder.CloseComponent();
	}
}
