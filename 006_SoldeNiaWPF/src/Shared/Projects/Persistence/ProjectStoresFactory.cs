using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Opens the SQLite database of a project, the file Project.db in the project folder.
/// </summary>
public sealed class ProjectStoresFactory : IProjectStoresFactory
{
    public const string DatabaseFileName = "Project.db";

    public string GetDatabasePath(DirectoryInfo projectDirectory)
    {
        ArgumentNullException.ThrowIfNull(projectDirectory);
        return Path.Combine(projectDirectory.FullName, DatabaseFileName);
    }

    public IProjectStores Create(DirectoryInfo projectDirectory)
    {
        var options = new DbContextOptionsBuilder<ProjectDbContext>()
            .UseSqlite($"Data Source={GetDatabasePath(projectDirectory)};Pooling=False")
            .Options;
        var dbContextFactory = new PooledDbContextFactory<ProjectDbContext>(options);

        // The stores bring the database up through migrations; while the assembly has none, the
        // schema is created from the model instead so a new project still gets its tables.
        using (var db = dbContextFactory.CreateDbContext())
        {
            if (!db.Database.GetMigrations().Any())
            {
                db.Database.EnsureCreated();
            }
        }

        return new EfCoreProjectStores(dbContextFactory);
    }
}
