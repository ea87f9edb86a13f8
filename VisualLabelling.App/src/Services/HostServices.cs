using System.IO;
using Microsoft.Win32;
using VisualLabelling.Core.Abstractions;

namespace VisualLabelling.App.Services;

/// <summary>
/// Native open-file and folder pickers, owned by the main window.
/// </summary>
public sealed class WpfFileDialogService : IFileDialogService
{
    public Task<string?> PickOpenFileAsync(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // Returns null on cancel; the dialog is modal over the main window and completes
        // synchronously.
        return Task.FromResult(dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true ? dialog.FileName : null);
    }

    public Task<string?> PickFolderAsync(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // Null when the user cancels; otherwise the full path of the chosen folder.
        return Task.FromResult(dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true ? dialog.FolderName : null);
    }
}

/// <summary>
/// Settings live in the per-user data directory (%AppData%\AnnotateIX).
/// </summary>
public sealed class DesktopAppPaths : IAppPaths
{
    public string SettingsDirectory => Branding.DataDirectory;
}

/// <summary>The FFmpeg binaries ship under tools\ffmpeg beside the executable.</summary>
public sealed class DesktopFfmpegLocator : IFfmpegLocator
{
    public string BinaryDirectory { get; } =
        Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg");
}

/// <summary>
/// Maps <c>frames/001.jpg</c> → <c>https://media.visuallabelling/frames/001.jpg</c>, the origin
/// MainWindow's virtual-host mapping serves.
/// </summary>
public sealed class DesktopMediaUrlProvider : IMediaUrlProvider
{
    /// <summary>
    /// Must match the host MainWindow maps to the project folder, otherwise generated URLs will not
    /// resolve.
    /// </summary>
    public const string VirtualHost = "media.visuallabelling";

    public string GetMediaUrl(string projectRelativePath) =>
        $"https://{VirtualHost}/{projectRelativePath.Replace('\\', '/')}";
}

/// <summary>WPF shutdown for IAppHost.</summary>
public sealed class WpfAppHost : IAppHost
{
    public void Shutdown() => System.Windows.Application.Current.Shutdown();
}
