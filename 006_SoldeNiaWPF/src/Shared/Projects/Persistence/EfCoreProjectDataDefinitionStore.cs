/*
 * Maps data definitions to entities and back: ToEntity turns each key/value pair into an item row,
 * and ToModel fills the dictionary from those rows. GetAllAsync reads definitions with their
 * items, in Id order, and SaveAsync replaces all rows in one transaction. Each call opens its own
 * context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataDefinition;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Keeps the data definitions of a project in its database, one row per definition and one row per
/// key of it.
/// </summary>
public sealed class EfCoreProjectDataDefinitionStore : IProjectDataDefinitionStore
{
    private readonly IDbContextFactory<ProjectDbContext> dbContextFactory;

    public EfCoreProjectDataDefinitionStore(IDbContextFactory<ProjectDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<IReadOnlyList<DataDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // AsNoTracking suits entities that are only mapped and dropped, Include loads the item
        // rows ToModel needs, and Id order keeps the result order stable.
        var entities = await db.DataDefinitions
            .AsNoTracking()
            .Include(x => x.Definitions)
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    public async Task SaveAsync(IEnumerable<DataDefinition> definitions, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        var entities = definitions.Select(ToEntity).ToList();

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // ExecuteDeleteAsync runs at once, apart from SaveChanges, so the transaction makes delete
        // and insert succeed or fail together; without it a failed insert would leave the table
        // empty.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Items go with their definition through the cascade delete.
        await db.DataDefinitions.ExecuteDeleteAsync(cancellationToken);
        db.DataDefinitions.AddRange(entities);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static DataDefinitionEntity ToEntity(DataDefinition definition)
    {
        var entity = new DataDefinitionEntity { Expression = definition.Expression };
        foreach (var pair in definition.Definitions)
        {
            entity.Definitions.Add(new DataDefinitionItemEntity { Key = pair.Key, Value = pair.Value, DataDefinition = entity });
        }

        return entity;
    }

    private static DataDefinition ToModel(DataDefinitionEntity entity)
    {
        var definition = new DataDefinition { Expression = entity.Expression };
        foreach (var item in entity.Definitions)
        {
            // Indexer assignment, so if two items share a key the later one wins instead of
            // throwing.
            definition.Definitions[item.Key] = item.Value;
        }

        return definition;
    }
}
