/*
 * Maps the labelling entities onto a SQLite file through EF Core, with one set per entity and the
 * required columns, indexes and delete rules set in OnModelCreating. Deleting a video removes its
 * tracks, and deleting a track removes its keyframes and attribute values. A label still used by
 * any track cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using VisualLabelling.Core.Models;

namespace VisualLabelling.Data;

/// <summary>Connection factory pattern: a new context per operation, disposed at the end of
/// the (async) operation scope — never a context held across the app lifetime.</summary>
public class LabellingDbContext(DbContextOptions<LabellingDbContext> options) : DbContext(options)
{
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Video> Videos => Set<Video>();
    public DbSet<Label> Labels => Set<Label>();
    public DbSet<TrackedObject> TrackedObjects => Set<TrackedObject>();
    public DbSet<KeyframeAnnotation> KeyframeAnnotations => Set<KeyframeAnnotation>();
    public DbSet<AttributeDefinition> AttributeDefinitions => Set<AttributeDefinition>();
    public DbSet<AttributeValue> AttributeValues => Set<AttributeValue>();

    /// <summary>
    /// Each call builds new options for the given file path. With the default open mode of
    /// Microsoft.Data.Sqlite, a file that does not exist is created on first open.
    /// </summary>
    public static DbContextOptions<LabellingDbContext> OptionsForDb(string dbPath) =>
        new DbContextOptionsBuilder<LabellingDbContext>().UseSqlite($"Data Source={dbPath}").Options;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Project>(e =>
        {
            e.Property(p => p.Name).IsRequired();
        });

        modelBuilder.Entity<Video>(e =>
        {
            e.Property(v => v.DisplayName).IsRequired();
            e.Property(v => v.OriginalPath).IsRequired();
            e.HasIndex(v => v.ProjectId);
            // WithOne() has no back-navigation, so a track reaches its video only through VideoId.
            e.HasMany(v => v.Tracks).WithOne().HasForeignKey(t => t.VideoId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Label>(e =>
        {
            e.Property(l => l.Name).IsRequired();
            e.Property(l => l.ColorHex).IsRequired();
            e.HasIndex(l => l.ProjectId);
        });

        modelBuilder.Entity<TrackedObject>(e =>
        {
            e.HasIndex(t => t.VideoId);
            // Restrict blocks deleting a label while a track references it, where cascade would
            // have removed those tracks.
            e.HasOne(t => t.Label).WithMany().HasForeignKey(t => t.LabelId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(t => t.Keyframes).WithOne().HasForeignKey(k => k.TrackedObjectId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(t => t.AttributeValues).WithOne().HasForeignKey(v => v.TrackedObjectId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AttributeDefinition>(e =>
        {
            e.Property(a => a.Name).IsRequired();
            e.HasIndex(a => a.ProjectId);
        });

        modelBuilder.Entity<AttributeValue>(e =>
        {
            e.Property(v => v.Value).IsRequired();
            // Allows at most one value per track per attribute definition. SetTrackAttributeAsync
            // keeps to this by updating an existing row instead of inserting a second one.
            e.HasIndex(v => new { v.TrackedObjectId, v.AttributeDefinitionId }).IsUnique();
            // This relationship has no navigation on either side. It exists so that deleting a
            // definition also removes its values in the database, which is what
            // AttributeService.DeleteAsync depends on.
            e.HasOne<AttributeDefinition>().WithMany().HasForeignKey(v => v.AttributeDefinitionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<KeyframeAnnotation>(e =>
        {
            e.Property(k => k.GeometryJson).IsRequired();
            // Allows one keyframe per frame of a track, which is why UpsertKeyframeAsync looks up
            // the (track, frame) row before it adds one.
            e.HasIndex(k => new { k.TrackedObjectId, k.FrameIndex }).IsUnique();
        });
    }
}
