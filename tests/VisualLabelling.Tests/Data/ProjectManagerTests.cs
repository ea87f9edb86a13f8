/*
 * Checks the project lifecycle through the project manager: create, close and reopen, the
 * recent-projects list, and the free-tier single-project rule.
 */
using VisualLabelling.Core.Licensing;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Data;

public class ProjectManagerTests
{
    [Fact]
    public async Task Create_close_and_open_a_project()
    {
        using var env = new TestProject();
        int changes = 0;
        // Counts CurrentChanged events; create, close and open give 3.
        env.Projects.CurrentChanged += () => changes++;

        var created = await env.CreateAsync("demo");
        Assert.True(File.Exists(created.DbPath));
        // A new project gets its database, a media folder and an exports folder.
        Assert.True(Directory.Exists(Path.Combine(created.FolderPath, "media")));
        Assert.True(Directory.Exists(created.ExportsDirectory));
        Assert.Equal("demo", env.Projects.Current?.Name);

        env.Projects.Close();
        Assert.Null(env.Projects.Current);

        var opened = await env.Projects.OpenAsync(created.DbPath);
        Assert.Equal(created.ProjectId, opened.ProjectId);
        Assert.Equal(3, changes);
        var recent = Assert.Single(await env.Recents.GetAsync());
        Assert.Equal(("demo", created.DbPath), (recent.Name, recent.DbPath));

        // A second project with the same name in the same root is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => env.Projects.CreateAsync(env.Root, "demo"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => env.Projects.OpenAsync(Path.Combine(env.Root, "none.db")));
    }

    [Fact]
    public async Task Free_tier_keeps_one_project_until_it_is_removed_from_recents()
    {
        using var env = new TestProject();
        var first = await env.CreateAsync("first");

        var refused = await Assert.ThrowsAsync<TierLimitException>(() => env.Projects.CreateAsync(env.Root, "second"));
        Assert.Equal(ProFeature.MultipleProjects, refused.Feature);
        // The refused create leaves no folder behind.
        Assert.False(Directory.Exists(Path.Combine(env.Root, "second")));

        // Reopening the listed project is fine.
        await env.Projects.OpenAsync(first.DbPath);

        // Removing the first project from recents frees the single free slot, so the next create
        // succeeds.
        await env.Recents.RemoveAsync(first.DbPath);
        await env.Projects.CreateAsync(env.Root, "second");

        env.License.Tier = LicenseTier.Pro;
        await env.Projects.CreateAsync(env.Root, "third");
        // Recents then hold only second and third.
        Assert.Equal(2, (await env.Recents.GetAsync()).Count);
    }
}
