/*
 * Builds the app's Data-layer services over a fresh temporary folder. Fixed licence, settings-path
 * and ffmpeg-locator classes take the place of the desktop host's own. The project manager is
 * built first from the recents service and the licence, and every other service takes it, so all
 * of them work on whatever project it currently has open. Tests call CreateAsync or
 * CreateWithVideoAsync before adding rows, then dispose the object to drop pooled SQLite
 * connections and delete the folder.
 */
using Microsoft.Data.Sqlite;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Media;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;
using VisualLabelling.Data.Services;

namespace VisualLabelling.Tests.Support;

/// <summary>The tier the test asks for; the real licence service lives in the WPF host.</summary>
public sealed class TestLicense : ILicenseService
{
    /// <summary>
    /// Tests set this directly. Limits and IsPro are derived from it on every read, so a change
    /// reaches every service sharing this instance.
    /// </summary>
    public LicenseTier Tier { get; set; } = LicenseTier.Free;
    public TierLimits Limits => TierLimits.For(Tier);
    public bool IsPro => Tier == LicenseTier.Pro;
    public string? LicenseKey { get; set; }
    public string? ServerTierName => null;
    public DateTime? ExpiresUtc => null;
    public DateTime? LastValidatedUtc => null;
    public string MachineId => "0123456789abcdef";
    public string PurchaseUrl => "https://store.invalid/pricing";
    public event Action? Changed;
    /// <summary>
    /// Activation always reports failure, so a test reaches Pro only by setting Tier.
    /// </summary>
    public Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default) =>
        Task.FromResult(new ActivationOutcome(false, "Activation failed."));
    /// <summary>
    /// Falls back to the free tier and clears the key, then raises Changed so listeners re-read the
    /// tier.
    /// </summary>
    public Task DeactivateAsync(CancellationToken ct = default)
    {
        (Tier, LicenseKey) = (LicenseTier.Free, null);
        Changed?.Invoke();
        return Task.CompletedTask;
    }
    public Task RevalidateAsync(CancellationToken ct = default) => Task.CompletedTask;
}

public sealed class TestPaths(string directory) : IAppPaths
{
    public string SettingsDirectory => directory;
}

/// <summary>ffmpeg from PATH, as Debian installs it.</summary>
public sealed class PathFfmpeg : IFfmpegLocator
{
    /// <summary>
    /// Evaluated once per instance: the first PATH entry that contains a file named ffmpeg, or an
    /// empty string when PATH is unset or no entry matches.
    /// </summary>
    public string BinaryDirectory { get; } =
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .FirstOrDefault(d => File.Exists(Path.Combine(d, "ffmpeg"))) ?? "";
}

/// <summary>The Data services over a temp folder, joined as App.OnStartup joins them.</summary>
public sealed class TestProject : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("vl-test-").FullName;
    public TestLicense License { get; } = new();
    public RecentProjectsService Recents { get; }
    public ProjectManager Projects { get; }
    public LabelService Labels { get; }
    public VideoService Videos { get; }
    public AnnotationService Annotations { get; }
    public AttributeService Attributes { get; }

    public TestProject()
    {
        // Settings live under Root, so the recents list is deleted along with the rest of the
        // test's files.
        Recents = new RecentProjectsService(new TestPaths(Path.Combine(Root, "settings")));
        Projects = new ProjectManager(Recents, License);
        Labels = new LabelService(Projects, License);
        Videos = new VideoService(Projects, new VideoProber(new PathFfmpeg()));
        Annotations = new AnnotationService(Projects);
        Attributes = new AttributeService(Projects);
    }

    public Task<ProjectInfo> CreateAsync(string name = "demo") => Projects.CreateAsync(Root, name);

    /// <summary>A project with one label and one video of the given clip.</summary>
    public async Task<(Label Label, Video Video)> CreateWithVideoAsync(string clip)
    {
        await CreateAsync();
        var label = await Labels.AddAsync("car", "#ff0000");
        return (label, await Videos.ImportAsync(clip));
    }

    /// <summary>A video row without media, for tests that only need tracks to hang on.</summary>
    public async Task<Video> AddVideoRowAsync(int frameCount = 300, double fps = 30)
    {
        // Needs a project to be created first, because Current is dereferenced. With the defaults
        // the duration is 300 / 30 = 10 seconds, and no media file exists at MediaRelativePath.
        var video = new Video
        {
            ProjectId = Projects.Current!.ProjectId, DisplayName = "clip", OriginalPath = "clip.mp4",
            MediaRelativePath = "media/clip.mp4", Codec = "h264", Fps = fps, FrameCount = frameCount,
            Width = 640, Height = 480, DurationSeconds = frameCount / fps,
        };
        await using var db = Projects.CreateContext();
        db.Videos.Add(video);
        // Saving lets EF Core fill in the generated Id on this instance, which callers then use to
        // hang tracks on.
        await db.SaveChangesAsync();
        return video;
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open and block the delete. A failed delete
        // is ignored, so cleanup never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
