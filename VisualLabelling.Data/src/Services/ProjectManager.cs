/*
 * Tracks which project database is open, and creates or opens project folders that hold project.db
 * plus media and exports subfolders. Opening migrates the database, reads its first Project row,
 * records the project in recents, sets Current and raises CurrentChanged. Close clears Current and
 * raises the same event. Both creating and opening first pass the license's project-count gate,
 * which counts the recent-projects list.
 */
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.Data.Services;

public sealed class ProjectManager : IProjectManager
{
    private readonly RecentProjectsService _recents;
    private readonly ILicenseService _license;

    public ProjectManager(RecentProjectsService recents, ILicenseService license)
    {
        _recents = recents;
        _license = license;
    }

    public ProjectInfo? Current { get; private set; }
    public event Action? CurrentChanged;

    public LabellingDbContext CreateContext()
    {
        // Every per-call context made for services depends on this guard.
        var info = Current ?? throw new InvalidOperationException("No project is open.");
        return new LabellingDbContext(LabellingDbContext.OptionsForDb(info.DbPath));
    }

    /// <summary>
    /// Free-tier gate: keep at most the allowed number of project files. Every recent project except the one
    /// being opened counts against it, so reopening a listed project is fine,
    /// while opening another different project is refused once the limit is reached.
    /// </summary>
    private async Task EnsureProjectSlotAsync(string? dbPathBeingOpened)
    {
        int limit = _license.Limits.MaxProjects;
        // int.MaxValue means unlimited, so the recents list is not read.
        if (limit == int.MaxValue)
            return;

        var existing = await _recents.GetAsync();
        // Paths are compared case-insensitively, and a null path makes every recent project count.
        // With limit 1 and recents [A], reopening A leaves others empty and is allowed. Opening B
        // leaves one entry, so the call throws and names A.
        var others = existing.Where(r => dbPathBeingOpened is null
                                         || !string.Equals(r.DbPath, dbPathBeingOpened, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count >= limit)
            throw new VisualLabelling.Core.Licensing.TierLimitException(
                Core.Licensing.ProFeature.MultipleProjects,
                $"The free tier keeps {limit} project at a time. Remove \"{others[0].Name}\" from the " +
                "start screen to work on another one, or upgrade to Pro for unlimited projects.");
    }

    public async Task<ProjectInfo> CreateAsync(string parentFolder, string name)
    {
        string folder = Path.Combine(parentFolder, name);
        string dbPath = Path.Combine(folder, "project.db");
        if (File.Exists(dbPath))
            throw new InvalidOperationException($"A project already exists at '{folder}'.");

        // The full path is passed so it matches the normalised paths that OpenAsync stores in
        // recents.
        await EnsureProjectSlotAsync(Path.GetFullPath(dbPath));

        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(folder, "media"));
        Directory.CreateDirectory(Path.Combine(folder, "exports"));

        // Migration creates the schema, then a single Project row is inserted for OpenAsync to
        // read back.
        await using (var db = new LabellingDbContext(LabellingDbContext.OptionsForDb(dbPath)))
        {
            await db.Database.MigrateAsync();
            db.Projects.Add(new Project { Name = name, CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // OpenAsync runs the slot check again, which passes because recents have not changed since
        // the check above.
        return await OpenAsync(dbPath);
    }

    public async Task<ProjectInfo> OpenAsync(string dbPath)
    {
        // Normalising the path keeps recents entries and slot comparisons in one form.
        dbPath = Path.GetFullPath(dbPath);
        if (!File.Exists(dbPath))
            throw new FileNotFoundException("Project database not found.", dbPath);

        await EnsureProjectSlotAsync(dbPath);

        Project project;
        await using (var db = new LabellingDbContext(LabellingDbContext.OptionsForDb(dbPath)))
        {
            await db.Database.MigrateAsync();
            // FirstAsync throws when the database has no Project row.
            project = await db.Projects.FirstAsync();
        }
        string folder = Path.GetDirectoryName(dbPath)!;
        Current = new ProjectInfo(folder, dbPath, project.Id, project.Name);
        // Recording the path in recents exempts later reopenings of this project from the slot
        // check.
        await _recents.TouchAsync(project.Name, dbPath);
        CurrentChanged?.Invoke();
        return Current;
    }

    public void Close()
    {
        // Recents are left untouched, so a closed project still counts against the project limit.
        Current = null;
        CurrentChanged?.Invoke();
    }
}
