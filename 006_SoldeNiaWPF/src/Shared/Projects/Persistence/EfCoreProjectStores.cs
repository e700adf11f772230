using Microsoft.EntityFrameworkCore;
namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Provides a central hub for accessing various project data stores implemented using Entity Framework Core.
/// </summary>
/// <param name="dbContextFactory">The database context factory used to initialize database-backed stores.</param>
public sealed class EfCoreProjectStores(IDbContextFactory<ProjectDbContext> dbContextFactory) : IProjectStores
{
    /// <summary>
    /// The store properties below are built from the constructor parameter, not this field, so
    /// every store and this class share the same factory.
    /// </summary>
    private readonly IDbContextFactory<ProjectDbContext> _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>
    /// Gets the data log store for persisting and retrieving project data logs.
    /// </summary>
    public IProjectDataLogStore DataLogs { get; } = new EfCoreProjectDataLogStore(dbContextFactory);

    /// <summary>
    /// Gets the event store for persisting and retrieving project events.
    /// </summary>
    public IProjectEventStore Events { get; } = new EfCoreProjectEventStore(dbContextFactory);

    /// <summary>
    /// Gets the media store for managing images and videos associated with the project.
    /// </summary>
    public IProjectMediaStore Media { get; } = new EfCoreProjectMediaStore(dbContextFactory);

    /// <summary>
    /// Gets the inspection event store for saving and retrieving categories and events together.
    /// </summary>
    public IProjectInspectionEventStore InspectionEvents { get; } = new EfCoreProjectInspectionEventStore(dbContextFactory);

    /// <summary>
    /// Gets the data definition store for persisting and retrieving data definitions.
    /// </summary>
    public IProjectDataDefinitionStore DataDefinitions { get; } = new EfCoreProjectDataDefinitionStore(dbContextFactory);

    /// <summary>
    /// Ensures that the project database (and all related tables) are created or migrated correctly.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous initialization operation.</returns>
    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        // The work runs on a thread-pool thread so the migration does not block the WPF UI thread;
        // ConfigureAwait(false) keeps the continuation off the UI context as well.
        await Task.Run(async () =>
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            // Migrate runs only when migrations are pending, which skips a needless migration pass
            // on an up-to-date database; a new database reports all migrations as pending and gets
            // created here.
            var pending = (await db.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
            if (pending.Count > 0)
            {
                await db.Database.MigrateAsync(cancellationToken);
            }
        }, cancellationToken).ConfigureAwait(false);
    }
}
