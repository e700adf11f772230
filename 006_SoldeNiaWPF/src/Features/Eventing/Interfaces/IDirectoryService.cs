using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Features.Eventing.Interfaces
{
    /// <summary>
    /// Folder browsing and creation for the project directory views.
    /// </summary>
    public interface IDirectoryService
    {
        Task CreateDirectoryAsync(string directory);

        Task<IEnumerable<string>> GetDirectoriesAsync(string directory);

        Task<IEnumerable<string>> GetAllDrives();
    }
}
