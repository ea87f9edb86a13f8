/*
 * Exercises the project page's label, keypoint schema, attribute and footage sections through
 * bUnit, checking each UI action against the label, attribute, annotation and video stores in
 * t.Env. Each test creates a project with t.Env.CreateAsync before rendering the page. Many
 * actions finish asynchronously, so the tests use WaitForElement or WaitForAssertion before
 * reading results.
 */
using Bunit;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI.Components;
using VisualLabelling.UI.Pages;

namespace VisualLabelling.Tests.UI;

public class ProjectPageTests
{
    /// <summary>
    /// Matches one text box per existing label: the add row is excluded, and so are inputs carrying
    /// a type attribute.
    /// </summary>
    private const string LabelNames = ".vl-label-row:not(.vl-label-add) input:not([type])";

    /// <summary>
    /// Types the name, clicks add and waits until an input holding that name appears, since the
    /// list refreshes only after the asynchronous add.
    /// </summary>
    private static async Task AddLabelAsync(IRenderedComponent<ProjectPage> page, string name)
    {
        page.Find("input[placeholder='New label name']").Input(name);
        await page.Find(".vl-label-add button.vl-primary").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains(name,
            page.FindAll(LabelNames).Select(i => i.GetAttribute("value"))));
    }

    [Fact]
    public async Task Labels_add_cap_reorder_rename_and_delete_refused_while_used()
    {
        await using var t = new UiTest();
        await t.Env.CreateAsync();
        var page = t.Ui.Render<ProjectPage>();
        page.WaitForElement("input[placeholder='New label name']");

        await AddLabelAsync(page, "car");
        // After one label on the free tier, the add box is replaced by a locked row whose button
        // opens the upgrade dialog.
        Assert.Empty(page.FindAll("input[placeholder='New label name']"));
        page.Find(".vl-label-locked button").Click();
        Assert.Contains("Unlimited labels", page.Find(".vl-upgrade-modal li.vl-selected").TextContent);
        Assert.Equal("The free tier allows 1 label per project.", page.Find(".vl-upgrade-reason").TextContent.Trim());

        // Switching to Pro and re-rendering brings the add box back.
        t.Env.License.Tier = LicenseTier.Pro;
        page = t.Ui.Render<ProjectPage>();
        page.WaitForElement("input[placeholder='New label name']");
        await AddLabelAsync(page, "bus");
        // The rows are car then bus, so moving the first one down stores the order bus, car.
        await page.WaitForElement("button[title^='Move down']").ClickAsync(new());
        Assert.Equal(["bus", "car"], (await t.Env.Labels.GetLabelsAsync()).Select(l => l.Name));

        // The change event saves the rename at once, so the first label, bus, becomes coach in the
        // store.
        await page.FindAll(LabelNames)[0].ChangeAsync(new() { Value = "coach" });
        var labels = await t.Env.Labels.GetLabelsAsync();
        Assert.Equal(["coach", "car"], labels.Select(l => l.Name));

        var video = await t.Env.AddVideoRowAsync();
        // A track now uses coach, so its delete is refused, while car, unused, deletes normally.
        await t.Env.Annotations.CreateTrackAsync(video.Id, labels[0].Id, ShapeType.Box, 0, new BoxGeometry { W = 5, H = 5 });
        await page.FindAll("button[title='Delete label']")[0].ClickAsync(new());
        Assert.Contains("Label is used by existing annotations", page.Find(".vl-error").TextContent);
        await page.FindAll("button[title='Delete label']")[1].ClickAsync(new());
        Assert.Equal(["coach"], (await t.Env.Labels.GetLabelsAsync()).Select(l => l.Name));
    }

    [Fact]
    public async Task Keypoint_schema_is_validated_and_saved()
    {
        await using var t = new UiTest();
        await t.Env.CreateAsync();
        var label = await t.Env.Labels.AddAsync("hand", "#ff0000");
        var page = t.Ui.Render<ProjectPage>();
        await page.WaitForElement("button[title^='Define a keypoint schema']").ClickAsync(new());

        // The blank line is dropped, giving three keypoints: wrist, thumb and index. The edge "0
        // 3" is then out of range because indices must be below 3.
        page.FindAll(".vl-schema-editor textarea")[0].Change("wrist\nthumb\n\nindex");
        page.FindAll(".vl-schema-editor textarea")[1].Change("0 1\n0 3");
        page.Find(".vl-schema-editor input").Change("0, 2, 1");
        await page.Find(".vl-schema-editor button.vl-primary").ClickAsync(new());
        Assert.Equal("Invalid edge '0 3' — expected two indices below 3.", page.Find(".vl-schema-editor .vl-error").TextContent);
        // The refused save leaves the label with no schema.
        Assert.Null((await t.Env.Labels.GetLabelsAsync())[0].KeypointSchemaJson);

        // "0-2" is accepted, so a dash also separates the two indices and yields the edge [0, 2].
        page.FindAll(".vl-schema-editor textarea")[1].Change("0 1\n0-2");
        await page.Find(".vl-schema-editor button.vl-primary").ClickAsync(new());
        // A successful save closes the editor.
        Assert.Empty(page.FindAll(".vl-schema-editor"));
        var schema = KeypointSchema.FromJson((await t.Env.Labels.GetLabelsAsync())[0].KeypointSchemaJson)!;
        Assert.Equal(["wrist", "thumb", "index"], schema.Keypoints);
        Assert.Equal([[0, 1], [0, 2]], schema.Edges);
        Assert.Equal([0, 2, 1], schema.FlipIdx!);

        var saved = (await t.Env.Labels.GetLabelsAsync())[0];
        // Swapping the editor to a label with a different Id clears both text areas rather than
        // keeping the saved schema's text.
        var editor = t.Ui.Render<LabelSchemaEditor>(p => p.Add(e => e.Label, saved));
        editor.Render(p => p.Add(e => e.Label, new Label { Id = label.Id + 1, Name = "car" }));
        Assert.Equal(["", ""], editor.FindAll("textarea").Select(e => e.GetAttribute("value")));
    }

    [Fact]
    public async Task Attribute_definitions_are_added_with_their_type_scope_and_options()
    {
        await using var t = new UiTest();
        await t.Env.CreateAsync();
        var label = await t.Env.Labels.AddAsync("car", "#ff0000");
        var page = t.Ui.Render<ProjectPage>();
        page.WaitForElement("input[placeholder='New attribute name']").Input("colour");
        page.Find(".vl-label-add select").Change(nameof(AttributeValueType.Enum));
        // The last primary button in the add rows belongs to attributes; the first belongs to
        // labels.
        await page.FindAll(".vl-label-add button.vl-primary")[^1].ClickAsync(new());

        // "red, , green " is split on commas, trimmed and stripped of empty entries, leaving red
        // and green.
        await page.WaitForElement(".vl-attr-options input").ChangeAsync(new() { Value = "red, , green " });
        // Choosing a label in the scope select ties the definition to that label's Id.
        await page.FindAll("select[title^='Which labels']")[0].ChangeAsync(new() { Value = label.Id.ToString() });

        var definition = Assert.Single(await t.Env.Attributes.GetDefinitionsAsync());
        Assert.Equal(("colour", AttributeValueType.Enum, label.Id), (definition.Name, definition.ValueType, definition.LabelId));
        Assert.Equal(["red", "green"], definition.Options());

        await page.Find("button[title^='Delete this attribute']").ClickAsync(new());
        Assert.Empty(await t.Env.Attributes.GetDefinitionsAsync());
    }

    [Fact]
    public async Task Footage_is_added_shown_with_its_thumbnail_opened_deleted_and_the_project_closed()
    {
        await using var t = new UiTest();
        var project = await t.Env.CreateAsync();
        var page = t.Ui.Render<ProjectPage>();
        // Clips.Make writes a clip under the root, and its path is queued for the picker opened by
        // the header button.
        t.Dialogs.Answers.Enqueue(Clips.Make(t.Env.Root, "walk.mp4"));

        await page.WaitForElement(".vl-section-header button.vl-primary").ClickAsync(new());
        // Importing and making a thumbnail can be slow, hence the 30-second wait.
        page.WaitForElement(".vl-thumb", TimeSpan.FromSeconds(30));
        var video = Assert.Single(await t.Env.Videos.GetVideosAsync());
        Assert.Equal("media://" + video.ThumbnailRelativePath!.Replace('\\', '/'), page.Find(".vl-thumb").GetAttribute("src"));
        Assert.Contains("Add a label before you annotate.", page.Markup);

        // Open navigates to /editor/{id} for this video.
        await page.Find(".vl-row-actions button.vl-primary").ClickAsync(new());
        Assert.EndsWith($"/editor/{video.Id}", t.Url);

        // Deleting removes the row and leaves no files in the project's media folder.
        await page.Find(".vl-row-actions button.vl-danger-btn").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".vl-thumb")));
        Assert.Empty(Directory.GetFiles(Path.Combine(project.FolderPath, "media")));

        // The non-primary header button closes the project, clears Current and returns to the site
        // root.
        await page.Find(".vl-project-header button:not(.vl-primary)").ClickAsync(new());
        Assert.Null(t.Env.Projects.Current);
        Assert.Equal("http://localhost/", t.Url);
    }
}
