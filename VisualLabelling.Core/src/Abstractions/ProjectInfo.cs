namespace VisualLabelling.Core.Abstractions;

/// <summary>The open project: its folder, its database file and its single Project row.</summary>
public sealed record ProjectInfo(string FolderPath, string DbPath, int ProjectId, string Name)
{
    /// <summary>The exports/ folder CreateAsync makes beside the database.</summary>
    public string ExportsDirectory => Path.Combine(FolderPath, "exports");
}
