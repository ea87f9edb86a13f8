// Stand-in for the Microsoft.AspNetCore.Components.WebView.Wpf package, which this registry does
// not serve. It holds only the members the desktop host calls, so the host compiles off
// Windows; WPF does not run here, so the control hosts nothing. On Windows the host references
// the real package instead.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components.WebView;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    /// <summary>The web view control MainWindow.xaml places, with what the window sets on it.</summary>
    public class BlazorWebView : Control
    {
        public static readonly DependencyProperty HostPageProperty =
            DependencyProperty.Register(nameof(HostPage), typeof(string), typeof(BlazorWebView));

        public static readonly DependencyProperty ServicesProperty =
            DependencyProperty.Register(nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

        /// <summary>Path of the host page, relative to the application folder.</summary>
        public string? HostPage
        {
            get => (string?)GetValue(HostPageProperty);
            set => SetValue(HostPageProperty, value);
        }

        /// <summary>The container the components resolve their services from.</summary>
        public IServiceProvider? Services
        {
            get => (IServiceProvider?)GetValue(ServicesProperty);
            set => SetValue(ServicesProperty, value);
        }

        public ObservableCollection<RootComponent> RootComponents { get; } = new();

        /// <summary>Raised by the real control once its WebView2 is ready; the stand-in has none.</summary>
#pragma warning disable CS0067
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
#pragma warning restore CS0067
    }

    /// <summary>A component rendered into the host page at a CSS selector.</summary>
    public class RootComponent
    {
        public string Selector { get; set; } = "";
        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>Carries the WebView2 control once it is initialised.</summary>
    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public Microsoft.Web.WebView2.Wpf.WebView2 WebView { get; init; } = null!;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The Blazor web view services, handed on to the served WebView package.</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
