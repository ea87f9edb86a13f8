/*
 * Loads attribute definitions from the injected service, lets the user add, edit and delete them,
 * and writes each change back through that service. Adding or deleting reloads the whole list
 * afterwards, while in-place edits change the loaded definition object and save it without
 * reloading. Only a failed add is caught, and its exception message is kept in _error.
 */
using Microsoft.AspNetCore.Components;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;

namespace VisualLabelling.UI.Components;

public partial class AttributeDefinitionsEditor : ComponentBase
{
    [Inject] private IAttributeService Attributes { get; set; } = null!;
    [Parameter] public List<Label> Labels { get; set; } = new();

    private List<AttributeDefinition> _definitions = new();
    private string _newName = "";
    private AttributeValueType _newType;
    private string? _error;

    protected override async Task OnInitializedAsync() => await Reload();

    /// <summary>
    /// Replaces the whole list with what the service returns; runs on initialisation and after each
    /// add or delete.
    /// </summary>
    private async Task Reload() => _definitions = await Attributes.GetDefinitionsAsync();

    /// <summary>
    /// Any value not matched by the listed cases falls through to "Text".
    /// </summary>
    private static string Describe(AttributeValueType type) => type switch
    {
        AttributeValueType.Bool => "Yes / no",
        AttributeValueType.Enum => "One of a list",
        AttributeValueType.Number => "Number",
        _ => "Text"
    };

    private async Task Add()
    {
        // A blank name returns before _error is cleared, so an earlier error message stays.
        if (string.IsNullOrWhiteSpace(_newName)) return;
        _error = null;
        try
        {
            await Attributes.AddAsync(new AttributeDefinition
            {
                Name = _newName.Trim(),
                ValueType = _newType
            });
            // The name box is cleared only after a successful add, so a failed add keeps the typed
            // text.
            _newName = "";
            await Reload();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private async Task Rename(AttributeDefinition definition, string? name)
    {
        // A blank name is ignored and the definition keeps its old name.
        if (string.IsNullOrWhiteSpace(name)) return;
        definition.Name = name.Trim();
        await Attributes.UpdateAsync(definition);
    }

    private async Task ChangeType(AttributeDefinition definition, string? value)
    {
        // A value that does not parse leaves the type unchanged and saves nothing.
        if (!Enum.TryParse(value, out AttributeValueType type)) return;
        definition.ValueType = type;
        await Attributes.UpdateAsync(definition);
    }

    private async Task ChangeScope(AttributeDefinition definition, string? value)
    {
        // Any value that is not an integer, such as an empty choice, sets LabelId to null; "3"
        // sets it to 3.
        definition.LabelId = int.TryParse(value, out var id) ? id : null;
        await Attributes.UpdateAsync(definition);
    }

    private async Task SetOptions(AttributeDefinition definition, string? value)
    {
        // A null value is treated as empty; "a,b" is split into "a" and "b" before being handed to
        // SetOptions.
        definition.SetOptions((value ?? "").Split(','));
        await Attributes.UpdateAsync(definition);
    }

    private async Task Delete(AttributeDefinition definition)
    {
        await Attributes.DeleteAsync(definition.Id);
        await Reload();
    }
}
