/*
 * Lists drives and visible subdirectory names and creates folders through System.IO, wrapping each
 * synchronous result in a completed task.
 */
using SoldeNia.WPF.Features.Eventing.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    public class DirectoryService : IDirectoryService
    {
        public Task CreateDirectoryAsync(string directory)
        {
            Directory.CreateDirectory(directory);

            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetDirectoriesAsync(string directory)
        {
            // A bare drive such as "C:" becomes "C:\", because "C:" alone names that drive's
            // current directory rather than its root.
            List<DirectoryInfo> subDirectories = Directory.GetDirectories(directory.EndsWith(':')
                                                                                ? directory + "\\" 
                                                                                : directory)
                                                          .Select(d => new DirectoryInfo(d))
                                                          .ToList();
            subDirectories.RemoveAll(d => d.Attributes.HasFlag(FileAttributes.Hidden));
            // Only folder names are returned, not full paths, and hidden folders were removed
            // above.
            return Task.FromResult(subDirectories.Select(d => d.Name));
        }

        public Task<IEnumerable<string>> GetAllDrives()
        {
            return Task.FromResult(DriveInfo.GetDrives().Select(d => d.Name));
        }
    }
}
