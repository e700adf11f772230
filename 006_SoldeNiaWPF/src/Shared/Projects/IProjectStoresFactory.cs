using System.IO;

namespace SoldeNia.WPF.Shared.Projects;

/// <summary>
/// Opens the stores of the project kept in a folder.
/// </summary>
public interface IProjectStoresFactory
{
    /// <summary>
    /// The path of the database file of the project kept in the folder.
    /// </summary>
    string GetDatabasePath(DirectoryInfo projectDirectory);

    IProjectStores Create(DirectoryInfo projectDirectory);
}
