using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging.Persistence;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Represents the Entity Framework Core database context for project metadata, events, logs, and media records.
/// </summary>
/// <param name="options">The database context configuration options.</param>
public sealed class ProjectDbContext(DbContextOptions<ProjectDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Gets the data definition items across all parents.
    /// </summary>
    public DbSet<DataDefinitionItemEntity> DataDefinitionItems => this.Set<DataDefinitionItemEntity>();

    /// <summary>   
    /// Gets the data definitions stored in the database.
    /// </summary>
    public DbSet<DataDefinitionEntity> DataDefinitions => this.Set<DataDefinitionEntity>();

    /// <summary>
    /// Gets the data logs stored in the database.
    /// </summary>
    public DbSet<DataLogEntity> DataLogs => this.Set<DataLogEntity>();

    /// <summary>
    /// Gets the application event records stored in the database.
    /// </summary>
    public DbSet<EventRecordEntity> EventRecords => this.Set<EventRecordEntity>();

    /// <summary>
    /// Gets the captured still images stored in the database.
    /// </summary>
    public DbSet<ImageInfoEntity> Images => this.Set<ImageInfoEntity>();

    /// <summary>
    /// Gets the inspection event categories.
    /// </summary>
    public DbSet<InspectionEventCategoryEntity> InspectionEventCategories => this.Set<InspectionEventCategoryEntity>();

    /// <summary>
    /// Gets the inspection events.
    /// </summary>
    public DbSet<InspectionEventEntity> InspectionEvents => this.Set<InspectionEventEntity>();

    /// <summary>
    /// Gets the captured video recordings stored in the database.
    /// </summary>
    public DbSet<VideoInfoEntity> Videos => this.Set<VideoInfoEntity>();

    /// <summary>
    /// Configures the entity models and mapping properties using the Fluent API.
    /// </summary>
    /// <param name="modelBuilder">The active builder to register database schemas.</param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<DataLogEntity>(entity =>
        {
            entity.ToTable("DataLogs");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.TimestampUtc).IsRequired();
            entity.Property(x => x.Data).IsRequired();
            // The timestamp index supports time-ordered and time-range queries over logs.
            entity.HasIndex(x => x.TimestampUtc);
        });

        modelBuilder.Entity<VideoInfoEntity>(entity =>
        {
            entity.ToTable("Videos");
            entity.HasKey(x => x.Id);
            // These Property calls add no constraints; ChannelNumber, DurationTicks and CreatedUtc
            // are non-nullable value types and so required anyway.
            entity.Property(x => x.ChannelNumber);
            entity.Property(x => x.DurationTicks);
            entity.Property(x => x.Path);
            entity.Property(x => x.CreatedUtc);
            // Images and videos are looked up and ordered by CreatedUtc, which this index serves;
            // the nearest-still lookup also filters on channel, which is not indexed.
            entity.HasIndex(x => x.CreatedUtc);
            entity.Property(x => x.SessionId);
        });

        modelBuilder.Entity<ImageInfoEntity>(entity =>
        {
            entity.ToTable("Images");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.ChannelNumber);
            entity.Property(x => x.Path);
            entity.Property(x => x.CreatedUtc);
            entity.HasIndex(x => x.CreatedUtc);
        });

        modelBuilder.Entity<EventRecordEntity>(entity =>
        {
            entity.ToTable("EventRecords");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Id);
            entity.Property(x => x.TimestampUtc).IsRequired();
            entity.Property(x => x.Category).IsRequired();
            entity.Property(x => x.EventName).IsRequired();
            entity.Property(x => x.Severity).IsRequired();
            entity.Property(x => x.Data).IsRequired();
            entity.HasIndex(x => x.TimestampUtc);
        });

        modelBuilder.Entity<InspectionEventCategoryEntity>(entity =>
        {
            entity.ToTable("InspectionEventCategories");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Name).IsRequired();
            entity.Property(x => x.Icon).IsRequired();
            // Category names must be unique, so saving a second category with the same name fails
            // at save time.
            entity.HasIndex(x => x.Name).IsUnique();

            // Deleting a category deletes all its inspection events with it.
            entity
                .HasMany(x => x.InspectionEvents)
                .WithOne(x => x.Category)
                .HasForeignKey(x => x.CategoryId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<InspectionEventEntity>(entity =>
        {
            entity.ToTable("InspectionEvents");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Name).IsRequired();
            entity.Property(x => x.Severity).IsRequired();
            entity.Property(x => x.TakeStill).IsRequired();
            entity.Property(x => x.FieldsJson).IsRequired();
            // Event names only need to be unique within one category; the same name may appear
            // under different categories.
            entity.HasIndex(x => new { x.CategoryId, x.Name }).IsUnique();
        });

        modelBuilder.Entity<DataDefinitionEntity>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Expression).IsRequired(true);
            // Deleting a data definition removes its items as well.
            entity.HasMany(x => x.Definitions)
                .WithOne(x => x.DataDefinition)
                .HasForeignKey(x => x.DataDefinitionEntityId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<DataDefinitionItemEntity>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Value).IsRequired();
            // Each key may appear once per data definition, so a duplicate key for the same parent
            // fails on save.
            entity.HasIndex(x => new { x.DataDefinitionEntityId, x.Key }).IsUnique();
        });

    }
}
