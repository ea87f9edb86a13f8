/*
 * Drives the project list page through bUnit against a UiTest environment and checks that
 * creating, reopening, removing and tier-limited projects reach the project store, the recent list
 * and navigation. Each test renders the page, types into and clicks elements found by CSS
 * selectors, then checks both the markup and the state in t.Env. File and folder pickers are
 * answered by paths enqueued on t.Dialogs.Answers, so an answer must be queued before the click
 * that opens the picker.
 */
using Bunit;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI.Pages;

namespace VisualLabelling.Tests.UI;

public class ProjectListPageTests
{
    [Fact]
    public async Task New_project_is_created_in_the_picked_folder_and_opens_the_project_page()
    {
        await using var t = new UiTest();
        var page = t.Ui.Render<ProjectListPage>();

        // The first primary button only reveals the new-project form, which must exist before its
        // name input can be found.
        page.Find("button.vl-primary").Click();
        page.Find("input[placeholder='Project name']").Input("Birds");
        // The picker returns the environment root, so the project lands in Root/Birds/project.db,
        // as the assertions below expect.
        t.Dialogs.Answers.Enqueue(t.Env.Root);
        await page.Find(".vl-new-form button.vl-primary").ClickAsync(new());

        Assert.Equal("Birds", t.Env.Projects.Current?.Name);
        Assert.True(File.Exists(Path.Combine(t.Env.Root, "Birds", "project.db")));
        Assert.EndsWith("/project", t.Url);
    }

    [Fact]
    public async Task Recent_projects_open_a_missing_one_is_reported_and_removed_and_open_picks_a_file()
    {
        await using var t = new UiTest();
        var project = await t.Env.CreateAsync("demo");
        t.Env.Projects.Close();
        // This entry's database path is never created, and it is touched after "demo" is created,
        // so it is the newer entry.
        await t.Env.Recents.TouchAsync("gone", Path.Combine(t.Env.Root, "gone", "project.db"));
        var page = t.Ui.Render<ProjectListPage>();
        page.WaitForElement(".vl-recent");
        // The order shows the most recently touched entry listed first.
        Assert.Equal(["gone", "demo"], page.FindAll(".vl-recent-name").Select(e => e.TextContent));

        // Clicking the missing entry reports an error and drops it from the list instead of
        // opening anything.
        await page.FindAll(".vl-recent")[0].ClickAsync(new());
        Assert.Contains("Project file no longer exists", page.Find(".vl-error").TextContent);
        Assert.Equal(["demo"], page.FindAll(".vl-recent-name").Select(e => e.TextContent));

        await page.Find(".vl-recent").ClickAsync(new());
        Assert.Equal(project.DbPath, t.Env.Projects.Current?.DbPath);
        Assert.EndsWith("/project", t.Url);

        // Opening navigated away, so the project is closed and the page re-rendered; the second
        // home action opens an existing file through the queued path.
        t.Env.Projects.Close();
        page = t.Ui.Render<ProjectListPage>();
        t.Dialogs.Answers.Enqueue(project.DbPath);
        await page.FindAll(".vl-home-actions button")[1].ClickAsync(new());
        Assert.Equal("demo", t.Env.Projects.Current?.Name);

        t.Env.Projects.Close();
        page = t.Ui.Render<ProjectListPage>();
        // Removing the only recent entry empties the list, but the final check shows the database
        // file stays on disk.
        await page.WaitForElement(".vl-recent-remove").ClickAsync(new());
        Assert.Contains("No recent projects.", page.Markup);
        Assert.Empty(await t.Env.Recents.GetAsync());
        Assert.True(File.Exists(project.DbPath));
    }

    [Fact]
    public async Task A_second_free_project_opens_the_upgrade_dialog()
    {
        await using var t = new UiTest();
        // On the free tier with one project already made, the new-project button shows the upgrade
        // modal instead of the form.
        await t.Env.CreateAsync("first");
        t.Env.Projects.Close();
        var page = t.Ui.Render<ProjectListPage>();
        page.WaitForElement(".vl-recent");

        page.Find(".vl-home-actions button.vl-primary").Click();
        Assert.Empty(page.FindAll(".vl-new-form"));
        var dialog = page.Find(".vl-upgrade-modal");
        Assert.Contains("The free tier keeps 1 project at a time.", dialog.QuerySelector(".vl-upgrade-reason")!.TextContent);
        Assert.Contains("Unlimited projects", dialog.QuerySelector("li.vl-selected")!.TextContent);
        Assert.Equal(t.Env.License.PurchaseUrl, dialog.QuerySelector("a.vl-primary")!.GetAttribute("href"));
        Assert.Equal("license", dialog.QuerySelector("a[href='license']")!.GetAttribute("href"));

        // The first action button in the dialog closes it.
        page.Find(".vl-upgrade-actions button").Click();
        Assert.Empty(page.FindAll(".vl-upgrade-modal"));

        // The link button opens the same dialog with a general reason, so no feature row is
        // highlighted.
        page.Find(".vl-link-btn").Click();
        Assert.Contains("without its limits", page.Find(".vl-upgrade-reason").TextContent);
        Assert.Empty(page.FindAll(".vl-upgrade-modal li.vl-selected"));

        // The tier is changed before re-rendering, so the same click now shows the form.
        t.Env.License.Tier = LicenseTier.Pro;
        page = t.Ui.Render<ProjectListPage>();
        page.WaitForElement(".vl-recent");
        page.Find(".vl-home-actions button.vl-primary").Click();
        Assert.NotEmpty(page.FindAll(".vl-new-form"));
    }
}
