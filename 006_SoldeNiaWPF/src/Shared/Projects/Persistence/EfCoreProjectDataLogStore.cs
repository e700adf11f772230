/*
 * Stores and reads timestamped data log entries in the project database through EF Core, mapping
 * DataLog models to DataLogEntity rows that keep timestamps as UTC DateTime values. Each call
 * creates and disposes its own context from the factory. Writes pass through one static semaphore,
 * while reads take no lock and come back ordered by timestamp.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.DataLogging.Persistence;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectDataLogStore : IProjectDataLogStore
{
    /// <summary>
    /// Static, so its single permit is shared by every instance in the process and at most one
    /// AddAsync or AddRangeAsync is saving at a time.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    private readonly IDbContextFactory<ProjectDbContext> dbContextFactory;

    public EfCoreProjectDataLogStore(IDbContextFactory<ProjectDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task AddAsync(DataLog log, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(log);
        // If the token is cancelled the wait throws before the try, so Release is never called for
        // a permit that was not taken.
        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            db.DataLogs.Add(ToEntity(log));
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task AddRangeAsync(IEnumerable<DataLog> logs, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(logs);
        // The input is enumerated once, before the lock, so an empty sequence returns without
        // waiting on the lock or opening a context.
        var entities = logs.Select(ToEntity).ToList();
        if (entities.Count == 0)
        {
            return;
        }

        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            await db.DataLogs.AddRangeAsync(entities, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task<IReadOnlyList<DataLog>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.DataLogs
            .AsNoTracking()
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    /// <summary>
    /// Searches the inclusive window target ± tolerance and returns the Data of the entry nearest
    /// the target, or null if none falls inside; a negative tolerance makes the window empty.
    /// </summary>
    public async Task<string?> GetDataAtTimeAsync(DateTimeOffset dateTimeOffset, TimeSpan tolerance, CancellationToken cancellationToken = default)
    {
        var startUtc = dateTimeOffset.UtcDateTime.Add(-tolerance);
        var endUtc = dateTimeOffset.UtcDateTime.Add(tolerance);

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var candidates = await db.DataLogs
            .AsNoTracking()
            .Where(x => x.TimestampUtc >= startUtc && x.TimestampUtc <= endUtc)
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        // The sort by absolute tick distance is stable over the timestamp-ordered list, so ties go
        // to the earlier entry: for target 12:00:00, entries at 11:59:57 and 12:00:03 are both 3 s
        // away and 11:59:57 wins.
        var closest = candidates
            .OrderBy(x => Math.Abs((x.TimestampUtc - dateTimeOffset.UtcDateTime).Ticks))
            .FirstOrDefault();

        return closest?.Data;
    }

    /// <summary>
    /// Both bounds are inclusive; a start later than end yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DataLog>> GetRangeAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default)
    {
        var startUtc = start.UtcDateTime;
        var endUtc = end.UtcDateTime;

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.DataLogs
            .AsNoTracking()
            .Where(x => x.TimestampUtc >= startUtc && x.TimestampUtc <= endUtc)
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    private static DataLogEntity ToEntity(DataLog log)
        => new()
        {
            Data = log.Data,
            TimestampUtc = log.Timestamp.UtcDateTime,
        };

    /// <summary>
    /// Marking the stored value as UTC gives the DateTimeOffset a zero offset instead of the local
    /// offset an unspecified Kind would get.
    /// </summary>
    private static DataLog ToModel(DataLogEntity entity)
        => new(
            new DateTimeOffset(DateTime.SpecifyKind(entity.TimestampUtc, DateTimeKind.Utc)),
            entity.Data);
}
