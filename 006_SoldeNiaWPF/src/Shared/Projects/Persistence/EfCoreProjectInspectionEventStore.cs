/*
 * Saves and loads the set of inspection event categories, each holding its own inspection events,
 * through EF Core. Loading reads categories together with their events and maps them to models,
 * turning each event's FieldsJson column back into a list of strings. Saving does not merge: it
 * clears both tables and inserts the given categories, whose events go in with them through the
 * InspectionEvents navigation.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectInspectionEventStore : IProjectInspectionEventStore
{
    /// <summary>
    /// Used for both serializing and deserializing Fields, so both directions share the same
    /// compact JSON settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = false,
    };

    private readonly IDbContextFactory<ProjectDbContext> dbContextFactory;

    public EfCoreProjectInspectionEventStore(IDbContextFactory<ProjectDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<IReadOnlyList<InspectionEventCategory>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var categories = await db.InspectionEventCategories
            .AsNoTracking()
            .Include(x => x.InspectionEvents)
            .ToListAsync(cancellationToken);

        return categories.Select(ToModel).ToList();
    }

    public async Task SaveCategoriesAsync(IEnumerable<InspectionEventCategory> categories, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);

        // Mapped before any database work, so an error while converting leaves the tables
        // untouched.
        var entities = categories.Select(ToEntity).ToList();

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Saving replaces everything: all events and categories are deleted first. Events go
        // before categories so that no event is left pointing at a deleted category. The deletes
        // and the insert run in one transaction, so if the insert fails the old rows remain.
        await db.InspectionEvents.ExecuteDeleteAsync(cancellationToken);
        await db.InspectionEventCategories.ExecuteDeleteAsync(cancellationToken);

        // An empty input still clears both tables and commits, leaving no categories stored.
        if (entities.Count > 0)
        {
            await db.InspectionEventCategories.AddRangeAsync(entities, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Blank or whitespace text gives an empty list, as does the JSON literal null; otherwise an
    /// array such as ["Depth","Width"] becomes two strings.
    /// </summary>
    private static IReadOnlyList<string> DeserializeFields(string fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
        {
            return Array.Empty<string>();
        }

        return JsonSerializer.Deserialize<List<string>>(fieldsJson, JsonSerializerOptions) ?? new List<string>();
    }

    /// <summary>
    /// No Id is copied, so every category and event is added as a new row on each save.
    /// </summary>
    private static InspectionEventCategoryEntity ToEntity(InspectionEventCategory category)
        => new()
        {
            Name = category.Name,
            Icon = category.Icon,
            InspectionEvents = category.InspectionEvents.Select(ToEntity).ToList(),
        };

    private static InspectionEventEntity ToEntity(InspectionEvent inspectionEvent)
        => new()
        {
            Name = inspectionEvent.Name,
            Severity = inspectionEvent.Severity,
            TakeStill = inspectionEvent.TakeStill,
            FieldsJson = JsonSerializer.Serialize(inspectionEvent.Fields.ToList(), JsonSerializerOptions),
        };

    private static InspectionEventCategory ToModel(InspectionEventCategoryEntity entity)
        => new()
        {
            Name = entity.Name,
            Icon = entity.Icon,
            InspectionEvents = entity.InspectionEvents
                .OrderBy(x => x.Id)
                .Select(ToModel)
                .ToList(),
        };

    private static InspectionEvent ToModel(InspectionEventEntity entity)
        => new(
            entity.Name,
            entity.Severity,
            DeserializeFields(entity.FieldsJson),
            entity.TakeStill);
}
