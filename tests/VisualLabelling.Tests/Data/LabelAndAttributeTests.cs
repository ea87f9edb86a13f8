/*
 * Exercises the label and attribute-definition repositories: the free-tier cap on labels, sort
 * order, rename and delete rules, cleaning of enum options, and how attribute values on tracks
 * follow their definitions.
 */
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Tests.Support;

namespace VisualLabelling.Tests.Data;

public class LabelAndAttributeTests
{
    private static readonly BoxGeometry Box = new() { X = 10, Y = 10, W = 20, H = 20 };

    [Fact]
    public async Task Labels_add_cap_update_and_delete_refused_while_used()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var car = await env.Labels.AddAsync("car", "#ff0000");

        // The free tier allows one label, so a second is refused with the MultipleLabels feature.
        var refused = await Assert.ThrowsAsync<TierLimitException>(() => env.Labels.AddAsync("bus", "#00ff00"));
        Assert.Equal(ProFeature.MultipleLabels, refused.Feature);

        env.License.Tier = LicenseTier.Pro;
        var bus = await env.Labels.AddAsync("bus", "#00ff00");
        // SortOrder follows insertion order, starting at 0.
        Assert.Equal((0, 1), (car.SortOrder, bus.SortOrder));

        car.Name = "truck";
        car.SortOrder = 5;
        // GetLabelsAsync sorts by SortOrder, so truck at 5 now follows bus at 1.
        await env.Labels.UpdateAsync(car);
        Assert.Equal(["bus", "truck"], (await env.Labels.GetLabelsAsync()).Select(l => l.Name));

        var video = await env.AddVideoRowAsync();
        var track = await env.Annotations.CreateTrackAsync(video.Id, bus.Id, ShapeType.Box, 0, Box);
        // A label used by a track cannot be deleted; deleting the track first lets it go.
        await Assert.ThrowsAsync<InvalidOperationException>(() => env.Labels.DeleteAsync(bus.Id));

        await env.Annotations.DeleteTrackAsync(track.Id);
        await env.Labels.DeleteAsync(bus.Id);
        Assert.Equal(["truck"], (await env.Labels.GetLabelsAsync()).Select(l => l.Name));
    }

    [Fact]
    public async Task Attribute_definitions_add_update_and_delete_with_their_values()
    {
        using var env = new TestProject();
        await env.CreateAsync();
        var label = await env.Labels.AddAsync("person", "#ff0000");
        var gender = new AttributeDefinition { Name = "gender", ValueType = AttributeValueType.Enum };
        // SetOptions trims entries and drops blank ones, leaving male and female.
        gender.SetOptions([" male ", "", "female"]);
        await env.Attributes.AddAsync(gender);
        var note = await env.Attributes.AddAsync(new AttributeDefinition { Name = "note", ValueType = AttributeValueType.Text, LabelId = label.Id });

        note.Name = "comment";
        await env.Attributes.UpdateAsync(note);
        var definitions = await env.Attributes.GetDefinitionsAsync();
        // Definitions come back in the order they were added, with the rename stored.
        Assert.Equal(["gender", "comment"], definitions.Select(d => d.Name));
        Assert.Equal(["male", "female"], definitions[0].Options());

        var video = await env.AddVideoRowAsync();
        var track = await env.Annotations.CreateTrackAsync(video.Id, label.Id, ShapeType.Box, 0, Box);
        await env.Annotations.SetTrackAttributeAsync(track.Id, gender.Id, "female");
        await env.Annotations.SetTrackAttributeAsync(track.Id, note.Id, "tall");
        // Setting the same attribute again replaces its value, so the track keeps one value per
        // definition.
        await env.Annotations.SetTrackAttributeAsync(track.Id, note.Id, "short");
        Assert.Equal(["female", "short"], (await env.Annotations.GetTracksAsync(video.Id))[0].AttributeValues.OrderBy(v => v.AttributeDefinitionId).Select(v => v.Value));

        // Deleting a definition also deletes its values on tracks.
        await env.Attributes.DeleteAsync(gender.Id);
        var values = (await env.Annotations.GetTracksAsync(video.Id))[0].AttributeValues;
        Assert.Equal(note.Id, Assert.Single(values).AttributeDefinitionId);
    }
}
