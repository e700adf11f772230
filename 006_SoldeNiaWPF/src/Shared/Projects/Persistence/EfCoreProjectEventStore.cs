/*
 * Persists event records through EF Core, with a fresh context from the factory for each
 * operation. Records are added, updated in place by Id, deleted by Id or read back all at once in
 * timestamp order, with timestamps stored as UTC DateTime and returned as zero-offset
 * DateTimeOffset values. A record must go through AddAsync, which writes the stored Id back onto
 * it, before UpdateAsync will accept it.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectEventStore : IProjectEventStore
{
    private readonly IDbContextFactory<ProjectDbContext> dbContextFactory;

    public EfCoreProjectEventStore(IDbContextFactory<ProjectDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<EventRecord> AddAsync(EventRecord eventRecord, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventRecord);

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = ToEntity(eventRecord);
        db.EventRecords.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        // After the save the entity holds the key, which is copied onto the caller's own instance;
        // that same instance is returned, not a new one.
        eventRecord.Id = entity.Id;
        return eventRecord;
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        // Ids of zero or below are ignored without opening a context.
        if (id <= 0)
        {
            return;
        }

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Deletes directly in the database without loading the row; an Id with no matching row
        // deletes nothing and raises no error.
        await db.EventRecords
            .Where(x => x.Id == id)
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<EventRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.EventRecords
            .AsNoTracking()
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    public async Task UpdateAsync(EventRecord eventRecord, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventRecord);
        if (eventRecord.Id <= 0)
        {
            throw new InvalidOperationException("Cannot update an event record that has not been persisted.");
        }

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Loaded with tracking so the property changes below are detected and written by
        // SaveChangesAsync; the Id itself is never changed.
        var existing = await db.EventRecords
            .FirstOrDefaultAsync(x => x.Id == eventRecord.Id, cancellationToken);
        if (existing is null)
        {
            throw new InvalidOperationException($"Event record with id {eventRecord.Id} was not found.");
        }

        existing.TimestampUtc = eventRecord.Timestamp.UtcDateTime;
        existing.Category = eventRecord.Category;
        existing.EventName = eventRecord.EventName;
        existing.Severity = eventRecord.Severity;
        existing.Data = eventRecord.Data;
        existing.ProjectPlanItem = eventRecord.ProjectPlanItem;
        await db.SaveChangesAsync(cancellationToken);
    }

    private static EventRecordEntity ToEntity(EventRecord eventRecord)
        => new()
        {
            Category = eventRecord.Category,
            Data = eventRecord.Data,
            EventName = eventRecord.EventName,
            Id = eventRecord.Id,
            Severity = eventRecord.Severity,
            TimestampUtc = eventRecord.Timestamp.UtcDateTime,
            ProjectPlanItem = eventRecord.ProjectPlanItem,
        };

    /// <summary>
    /// The timestamp is marked UTC before wrapping, so the resulting offset is zero rather than the
    /// local one.
    /// </summary>
    private static EventRecord ToModel(EventRecordEntity entity)
        => new(
            new DateTimeOffset(DateTime.SpecifyKind(entity.TimestampUtc, DateTimeKind.Utc)),
            entity.Category,
            entity.EventName,
            entity.Severity,
            entity.Data,
            entity.ProjectPlanItem)
        {
            Id = entity.Id,
        };
}
