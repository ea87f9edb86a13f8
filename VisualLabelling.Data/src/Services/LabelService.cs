/*
 * Manages the open project's labels, creating a new database context from ProjectManager for each
 * call, so every method needs an open project. Adding a label checks the license's label cap and
 * places the new label after the highest existing sort order. Deleting a label is refused while
 * any tracked object still references it.
 */
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Data.Services;

public sealed class LabelService : ILabelService
{
    private readonly ProjectManager _projects;
    private readonly ILicenseService _license;

    public LabelService(ProjectManager projects, ILicenseService license)
    {
        _projects = projects;
        _license = license;
    }

    public async Task<List<Label>> GetLabelsAsync()
    {
        await using var db = _projects.CreateContext();
        return await db.Labels.OrderBy(l => l.SortOrder).ThenBy(l => l.Id).ToListAsync();
    }

    public async Task<Label> AddAsync(string name, string colorHex)
    {
        await using var db = _projects.CreateContext();
        int limit = _license.Limits.MaxLabels;
        // With a limit of 1, a project that already has one label throws here.
        if (await db.Labels.CountAsync() >= limit)
            throw new TierLimitException(ProFeature.MultipleLabels,
                $"The free tier allows {limit} label per project. Upgrade to Pro for unlimited labels.");
        // The cast to int? makes MaxAsync return null on an empty table rather than throw. The
        // first label therefore gets SortOrder 0, and when the existing maximum is 4 the new label
        // gets 5.
        int order = await db.Labels.MaxAsync(l => (int?)l.SortOrder) ?? -1;
        // Current cannot be null here because CreateContext above throws when no project is open.
        var label = new Label { ProjectId = _projects.Current!.ProjectId, Name = name, ColorHex = colorHex, SortOrder = order + 1 };
        db.Labels.Add(label);
        await db.SaveChangesAsync();
        return label;
    }

    public async Task UpdateAsync(Label label)
    {
        await using var db = _projects.CreateContext();
        // Update attaches the passed label and marks all of its properties modified, so every
        // field is written back.
        db.Labels.Update(label);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int labelId)
    {
        await using var db = _projects.CreateContext();
        if (await db.TrackedObjects.AnyAsync(t => t.LabelId == labelId))
            throw new InvalidOperationException("Label is used by existing annotations. Delete those objects first.");
        // ExecuteDeleteAsync runs the delete directly in the database, without loading the row or
        // calling SaveChanges.
        await db.Labels.Where(l => l.Id == labelId).ExecuteDeleteAsync();
    }
}
