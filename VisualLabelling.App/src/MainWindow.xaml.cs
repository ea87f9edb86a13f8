/*
 * Keeps the WebView2 virtual-host mapping in step with the open project, so the Blazor UI can load
 * project media through the host name DesktopMediaUrlProvider builds URLs for. The mapping is
 * first applied once the BlazorWebView finishes initialising. It is reapplied on each
 * CurrentChanged event from the project manager, marshalled onto the UI thread. _mappingActive
 * records whether a mapping is set, so it can be cleared before a new one is added.
 */
using System.Windows;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using VisualLabelling.App.Services;
using VisualLabelling.Core.Abstractions;

namespace VisualLabelling.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Null until BlazorWebViewInitialized fires; project changes before then are skipped, and the
    /// initialisation handler maps whatever project is current at that point.
    /// </summary>
    private CoreWebView2? _webView;
    private bool _mappingActive;
    private readonly IProjectManager _projects;

    public MainWindow()
    {
        InitializeComponent();
        _projects = App.Services.GetRequiredService<IProjectManager>();
        _projects.CurrentChanged += OnProjectChanged;

        BlazorView.BlazorWebViewInitialized += (_, e) =>
        {
            _webView = e.WebView.CoreWebView2;
            UpdateMediaMapping(reloadPage: false);
        };
    }

    /// <summary>
    /// Maps the open project's folder onto the media virtual host while a project is open, so the
    /// player can load videos/frames and thumbnails via https://media.visuallabelling/{relative}.
    /// </summary>
    private void OnProjectChanged()
    {
        // CoreWebView2 may only be used on its UI thread, so the update is marshalled through the
        // dispatcher whatever thread raised the event.
        Dispatcher.Invoke(() => UpdateMediaMapping(reloadPage: true));
    }

    private void UpdateMediaMapping(bool reloadPage)
    {
        if (_webView is null)
        {
            return;
        }
        try
        {
            // Becomes true if a mapping was cleared or added, so a reload happens only on a real
            // change: closing an open project clears and reloads, while going from no project to
            // no project does nothing.
            var hadMapping = false;
            // Clear any existing mapping, then re-add it for the project folder if one is open.
            if (_mappingActive)
            {
                _webView.ClearVirtualHostNameToFolderMapping(DesktopMediaUrlProvider.VirtualHost);
                _mappingActive = false;
                hadMapping = true;
            }
            if (_projects.Current is { } project)
            {
                _webView.SetVirtualHostNameToFolderMapping(
                    DesktopMediaUrlProvider.VirtualHost,
                    project.FolderPath,
                    CoreWebView2HostResourceAccessKind.Allow);
                _mappingActive = true;
                hadMapping = true;
                App.LogInfo($"Media mapping → {project.FolderPath}");
            }
            if (hadMapping && reloadPage)
            {
                // Reloading makes the page re-request its media against the new folder mapping.
                _webView.Reload();
            }
        }
        catch (Exception ex)
        {
            // Mapping failures are logged and reported rather than propagating out of the event
            // handler.
            App.LogCrash(ex);
            MessageBox.Show("Could not map the project folder for video playback:\n\n" + ex.Message,
                Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
