namespace VisualLabelling.Core.Abstractions;

/// <summary>Where the program keeps its per-user files.</summary>
public interface IAppPaths
{
    string SettingsDirectory { get; }
}

/// <summary>The folder holding the ffmpeg and ffprobe binaries.</summary>
public interface IFfmpegLocator
{
    string BinaryDirectory { get; }
}

/// <summary>Native file and folder pickers; null when the user cancels.</summary>
public interface IFileDialogService
{
    Task<string?> PickOpenFileAsync(string title, string filter);
    Task<string?> PickFolderAsync(string title);
}

/// <summary>Turns a project-relative path into a URL the web view can load.</summary>
public interface IMediaUrlProvider
{
    string GetMediaUrl(string projectRelativePath);
}

/// <summary>Whether the licence agreement has been accepted on this machine.</summary>
public interface IEulaService
{
    bool IsAccepted { get; }
    void Accept();
}

/// <summary>The program that hosts the UI.</summary>
public interface IAppHost
{
    void Shutdown();
}
