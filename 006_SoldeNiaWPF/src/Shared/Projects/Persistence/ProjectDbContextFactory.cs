using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Provides design-time configuration for the project database context used by EF Core design tools and migrations.
/// </summary>
sealed public class ProjectDbContextFactory : IDesignTimeDbContextFactory<ProjectDbContext>
{
    /// <summary>
    /// Creates a new instance of the database context using a SQLite database for design-time tooling (migrations, database updates).
    /// </summary>
    /// <param name="args">Arguments passed by design-time tools.</param>
    /// <returns>A configured <see cref="ProjectDbContext"/> instance.</returns>
    public ProjectDbContext CreateDbContext(string[] args)
    {
        var dbContextBuilder = new DbContextOptionsBuilder<ProjectDbContext>();
        // This file-based SQLite database is only for EF Core design tools such as creating
        // migrations; the application builds its own contexts through the injected factory.
        dbContextBuilder.UseSqlite("Data Source=design-time.db");
        return new ProjectDbContext(dbContextBuilder.Options);
    }
}
