/*
 * Lists, adds, updates and deletes attribute definitions, using a short-lived context per call.
 * Definitions are listed by SortOrder, with Id breaking ties, and each new one is placed at the
 * end of that order.
 */
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Data.Services;

public sealed class AttributeService(ProjectManager projects) : IAttributeService
{
    public async Task<List<AttributeDefinition>> GetDefinitionsAsync()
    {
        await using var db = projects.CreateContext();
        return await db.AttributeDefinitions.OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToListAsync();
    }

    public async Task<AttributeDefinition> AddAsync(AttributeDefinition definition)
    {
        await using var db = projects.CreateContext();
        // Current must be set when this is called; if it is null, this line throws.
        definition.ProjectId = projects.Current!.ProjectId;
        // The maximum SortOrder is taken over every definition in the database, and -1 is used
        // when there are none, so the first definition gets 0. With orders 0, 1 and 4, the next
        // one is 5.
        int next = (await db.AttributeDefinitions.MaxAsync(a => (int?)a.SortOrder) ?? -1) + 1;
        definition.SortOrder = next;
        db.AttributeDefinitions.Add(definition);
        await db.SaveChangesAsync();
        return definition;
    }

    public async Task UpdateAsync(AttributeDefinition definition)
    {
        await using var db = projects.CreateContext();
        // Update attaches the detached instance and marks every property as modified, so the whole
        // row is written.
        db.AttributeDefinitions.Update(definition);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int definitionId)
    {
        await using var db = projects.CreateContext();
        // The definition's attribute values are removed by the database cascade.
        await db.AttributeDefinitions.Where(a => a.Id == definitionId).ExecuteDeleteAsync();
    }
}
