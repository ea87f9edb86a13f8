using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VisualLabelling.Data;

/// <summary>EF Core design-time factory used by the migration tooling.</summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<LabellingDbContext>
{
    /// <summary>
    /// Points at a throwaway file name so migration commands can build the model without an open
    /// project.
    /// </summary>
    public LabellingDbContext CreateDbContext(string[] args) =>
        new(LabellingDbContext.OptionsForDb("design-time.db"));
}
