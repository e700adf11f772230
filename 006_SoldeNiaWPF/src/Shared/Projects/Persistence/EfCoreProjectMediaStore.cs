using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Implements the <see cref="IProjectMediaStore"/> using Entity Framework Core.
/// </summary>
/// <param name="dbContextFactory">The database context factory used to create contexts.</param>
public sealed class EfCoreProjectMediaStore(IDbContextFactory<ProjectDbContext> dbContextFactory) : IProjectMediaStore
{
    private readonly IDbContextFactory<ProjectDbContext> _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>
    /// Adds an image to the project media database asynchronously.
    /// </summary>
    /// <param name="image">The image information to add.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null"/>.</exception>
    public async Task AddImageAsync(ImageInfo image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Each call opens and disposes its own context, so the store holds no context between
        // calls and calls do not share tracked entities.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        db.Images.Add(ToEntity(image));
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds a video to the project media database asynchronously.
    /// </summary>
    /// <param name="video">The video information to add.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="video"/> is <see langword="null"/>.</exception>
    public async Task AddVideoAsync(VideoInfo video, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(video);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        db.Videos.Add(ToEntity(video));
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Gets the first image in the project media database asynchronously, based on the creation timestamp.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task result containing the first <see cref="ImageInfo"/>, or <see langword="null"/> if no images exist.</returns>
    public async Task<ImageInfo?> GetFirstImageAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The index on CreatedUtc backs this ordering; with no rows the result is null rather than
        // an exception.
        var entity = await db.Images.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync(cancellationToken);
        return entity is null ? null : ToModel(entity);
    }

    /// <summary>
    /// Gets the first video in the project media database asynchronously, based on the creation timestamp.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task result containing the first <see cref="VideoInfo"/>, or <see langword="null"/> if no videos exist.</returns>
    public async Task<VideoInfo?> GetFirstVideoAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Videos.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync(cancellationToken);
        return entity is null ? null : ToModel(entity);
    }

    /// <summary>
    /// Gets all images stored in the project media database asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task result containing a list of all <see cref="ImageInfo"/> records.</returns>
    public async Task<IReadOnlyList<ImageInfo>> GetImagesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.Images.AsNoTracking().OrderBy(x => x.CreatedUtc).ToListAsync(cancellationToken);
        // The result keeps the database order, oldest first.
        return [.. entities.Select(ToModel)];
    }

    /// <summary>
    /// Gets an image that was created closest to the specified time with a small tolerance on either side.
    /// If multiple images are within the tolerance, the closest one is returned.
    /// </summary>
    public async Task<ImageInfo?> GetImageAtTimeAsync(DateTimeOffset dateTimeOffset, int channel, TimeSpan tolerance, CancellationToken cancellationToken = default)
    {
        // The window is inclusive at both ends, so a still exactly tolerance away from the moment
        // still matches; a negative tolerance makes startUtc later than endUtc and nothing is
        // found.
        var startUtc = dateTimeOffset.UtcDateTime.Add(-tolerance);
        var endUtc = dateTimeOffset.UtcDateTime.Add(tolerance);
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Candidates are filtered and sorted by time in the database, then re-sorted in memory by
        // absolute distance from the moment; the stable sort keeps the earlier still when two are
        // equally close, e.g. stills at -2s and +2s from the moment return the -2s one.
        var entity = (await db.Images
                        .AsNoTracking()
                        .Where(x => x.CreatedUtc >= startUtc && x.CreatedUtc <= endUtc && x.ChannelNumber == channel)
                        .OrderBy(x => x.CreatedUtc)
                        .ToListAsync(cancellationToken))
                    .OrderBy(x => Math.Abs((x.CreatedUtc - dateTimeOffset.UtcDateTime).Ticks))
                    .FirstOrDefault();
        return entity is null ? null : ToModel(entity);
    }

    /// <summary>
    /// Gets all videos stored in the project media database asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task result containing a list of all <see cref="VideoInfo"/> records.</returns>
    public async Task<IReadOnlyList<VideoInfo>> GetVideosAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.Videos.AsNoTracking().OrderBy(x => x.CreatedUtc).ToListAsync(cancellationToken);
        return [.. entities.Select(ToModel)];
    }

    /// <summary>
    /// Updates an existing video's metadata (e.g. duration) in the project media database.
    /// </summary>
    /// <param name="video">The video information to update.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task UpdateVideoAsync(VideoInfo video, CancellationToken cancellationToken = default)
    {
        // This context is tracked, not AsNoTracking, because SaveChangesAsync must see the change
        // to DurationTicks.
        using var dbContext = _dbContextFactory.CreateDbContext();
        // Every video row is loaded and matched in memory by path, channel and session; only the
        // first match is updated, and a video with no match is silently left alone.
        var entity = (await dbContext.Videos.ToListAsync(cancellationToken))
            .FirstOrDefault(x => x.Path == video.Path && x.ChannelNumber == video.ChannelNumber && x.SessionId == video.SessionId);
        if (entity is not null)
        {
            // Only the duration is copied onto the tracked entity, so other changed fields on the
            // model are not written by this method.
            entity.DurationTicks = video.Duration.Ticks;
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Created is reduced to its UTC instant; the original offset is not stored and cannot be
    /// recovered later.
    /// </summary>
    private static ImageInfoEntity ToEntity(ImageInfo image) => new()
    {
        ChannelNumber = image.ChannelNumber,
        CreatedUtc = image.Created.UtcDateTime,
        Path = image.Path
    };

    private static VideoInfoEntity ToEntity(VideoInfo video) => new()
    {
        ChannelNumber = video.ChannelNumber,
        CreatedUtc = video.Created.UtcDateTime,
        DurationTicks = video.Duration.Ticks,
        Path = video.Path,
        SessionId = video.SessionId,
    };

    /// <summary>
    /// The stored DateTime comes back without a UTC kind, so it is marked UTC before wrapping;
    /// otherwise the DateTimeOffset constructor would treat it as local time and apply the local
    /// offset.
    /// </summary>
    private static ImageInfo ToModel(ImageInfoEntity entity) => new()
    {
        ChannelNumber = entity.ChannelNumber,
        Created = new DateTimeOffset(DateTime.SpecifyKind(entity.CreatedUtc, DateTimeKind.Utc)),
        Path = entity.Path
    };

    /// <summary>
    /// Duration is stored as raw ticks, so a 90-second video is stored as 900000000.
    /// </summary>
    private static VideoInfo ToModel(VideoInfoEntity entity) => new()
    {
        ChannelNumber = entity.ChannelNumber,
        Created = new DateTimeOffset(DateTime.SpecifyKind(entity.CreatedUtc, DateTimeKind.Utc)),
        Duration = TimeSpan.FromTicks(entity.DurationTicks),
        Path = entity.Path,
        SessionId = entity.SessionId,
    };
}
