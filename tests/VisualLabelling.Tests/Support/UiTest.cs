/*
 * Hosts a bUnit renderer whose service container holds the same service instances as a
 * TestProject, plus simple file-dialog, EULA, app-host and media-URL implementations. Components
 * and tests share these instances. A test can therefore drive the UI and check the result through
 * Env, or queue picker answers in Dialogs before clicking.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Import;
using VisualLabelling.Core.Services;

namespace VisualLabelling.Tests.Support;

/// <summary>Answers the file pickers with what the test queued; null (cancel) when none is left.</summary>
public sealed class TestDialogs : IFileDialogService
{
    public Queue<string?> Answers { get; } = new();
    /// <summary>
    /// Both pickers draw from the one queue, so answers must be enqueued in the order the UI will
    /// ask for them.
    /// </summary>
    public Task<string?> PickOpenFileAsync(string title, string filter) => Task.FromResult(Answers.TryDequeue(out var a) ? a : null);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(Answers.TryDequeue(out var a) ? a : null);
}

public sealed class TestEula : IEulaService
{
    public bool IsAccepted { get; set; }
    public void Accept() => IsAccepted = true;
}

public sealed class TestHost : IAppHost
{
    public int Shutdowns { get; private set; }
    public void Shutdown() => Shutdowns++;
}

public sealed class TestMediaUrls : IMediaUrlProvider
{
    public string GetMediaUrl(string projectRelativePath) => "media://" + projectRelativePath.Replace('\\', '/');
}

/// <summary>A bUnit context with the Data services of a temp project, registered as App.OnStartup
/// registers them; the WPF host's own services are the stand-ins above.</summary>
public sealed class UiTest : IAsyncDisposable
{
    public TestProject Env { get; } = new();
    public BunitContext Ui { get; } = new();
    public TestDialogs Dialogs { get; } = new();
    public TestEula Eula { get; } = new() { IsAccepted = true };
    public TestHost Host { get; } = new();

    public UiTest()
    {
        // Loose mode lets JS calls with no setup return default values instead of failing, while
        // bUnit still records them for the tests to inspect.
        Ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var s = Ui.Services;
        s.AddSingleton<IFileDialogService>(Dialogs);
        s.AddSingleton<IMediaUrlProvider>(new TestMediaUrls());
        s.AddSingleton<IEulaService>(Eula);
        s.AddSingleton<IAppHost>(Host);
        s.AddSingleton<ILicenseService>(Env.License);
        s.AddSingleton(Env.Recents);
        s.AddSingleton<IProjectManager>(Env.Projects);
        s.AddSingleton<ILabelService>(Env.Labels);
        s.AddSingleton<IVideoService>(Env.Videos);
        s.AddSingleton<IAnnotationService>(Env.Annotations);
        s.AddSingleton<IAttributeService>(Env.Attributes);
        s.AddSingleton<YoloExportService>();
        s.AddSingleton<CocoExportService>();
        s.AddSingleton<AnnotationImportService>();
    }

    /// <summary>
    /// The address currently held by the renderer's navigation manager.
    /// </summary>
    public string Url => Ui.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri;

    public async ValueTask DisposeAsync()
    {
        // The renderer is disposed first, so components stop using the project before its folder
        // is deleted.
        await Ui.DisposeAsync();
        Env.Dispose();
    }
}
