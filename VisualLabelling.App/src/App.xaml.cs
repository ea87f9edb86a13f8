/*
 * Builds the dependency injection container at startup, registering desktop implementations of the
 * core abstractions alongside the shared singleton services. It then publishes the provider
 * through a static property and as an application resource. It also installs a dispatcher-level
 * handler that logs unhandled UI exceptions and shows a message box instead of crashing. It points
 * FFMpegCore at the binary folder the registered locator reports and starts licence revalidation
 * in the background. LogInfo and LogCrash append timestamped lines to debug.log and error.log in
 * the data directory.
 */
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using VisualLabelling.App.Services;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Media;
using VisualLabelling.Data.Services;

namespace VisualLabelling.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned once in OnStartup; MainWindow's constructor reads it, so it is null until OnStartup
    /// has built the provider.
    /// </summary>
    public static ServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception);
            System.Windows.MessageBox.Show(
                "Unexpected error:\n\n" + args.Exception.Message + $"\n\nA detailed log was written to %AppData%\\{Branding.ProductName}\\error.log.",
                Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after the dialog is dismissed instead of terminating.
            args.Handled = true;
        };

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        // Path resolution + native dialogs are WPF-specific (Application.Current / the dialog
        // classes), so the desktop host owns these implementations and registers them here.
        services.AddSingleton<IAppPaths, DesktopAppPaths>();
        services.AddSingleton<IFileDialogService, WpfFileDialogService>();
        services.AddSingleton<IFfmpegLocator, DesktopFfmpegLocator>();
        services.AddSingleton<IMediaUrlProvider, DesktopMediaUrlProvider>();

        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<LicenseService>();
        // Forwarding the interface to the concrete registration makes both resolve to one shared
        // instance, so the concrete LicenseService used in OnStartup has the same state as
        // ILicenseService consumers.
        services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<IEulaService, EulaService>();
        services.AddSingleton<IAppHost, WpfAppHost>();
        services.AddSingleton<Core.Services.RecentProjectsService>();

        services.AddSingleton<VideoProber>();
        services.AddSingleton<ProjectManager>();
        // Same forwarding as for licensing: IProjectManager and ProjectManager resolve to a single
        // instance.
        services.AddSingleton<IProjectManager>(sp => sp.GetRequiredService<ProjectManager>());
        services.AddSingleton<ILabelService, LabelService>();
        services.AddSingleton<IVideoService, VideoService>();
        services.AddSingleton<IAnnotationService, AnnotationService>();
        services.AddSingleton<YoloExportService>();
        services.AddSingleton<CocoExportService>();
        services.AddSingleton<VisualLabelling.Core.Import.AnnotationImportService>();
        services.AddSingleton<IAttributeService, AttributeService>();

        Services = services.BuildServiceProvider();
        // Exposes the provider under the "services" key so XAML-side code can reach it as well as
        // the static property.
        Resources.Add("services", Services);
        // FFmpegCore reads its binaries from the folder the registered locator reports.
        FFMpegCore.GlobalFFOptions.Configure(options => options.BinaryFolder = Services.GetRequiredService<IFfmpegLocator>().BinaryDirectory);

        Services.GetRequiredService<LicenseService>().RevalidateInBackground();
        base.OnStartup(e);
    }

    /// <summary>
    /// Uses a time-only timestamp, while crash entries carry the full date.
    /// </summary>
    internal static void LogInfo(string message) =>
        Branding.Log("debug.log", $"[{DateTime.Now:HH:mm:ss.fff}] {message}");

    internal static void LogCrash(Exception exception) =>
        Branding.Log("error.log", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}{Environment.NewLine}");
}
