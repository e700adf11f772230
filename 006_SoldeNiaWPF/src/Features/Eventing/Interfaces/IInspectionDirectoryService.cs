using SoldeNia.WPF.Features.Recording;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Features.Eventing.Interfaces
{
    /// <summary>
    /// The recorder whose inspection directory the project plan follows and sets.
    /// </summary>
    public interface IInspectionDirectoryService
    {
        event EventHandler<RecordingStates> RecordingStateChanged;

        event EventHandler<DirectoryInfo> DirectorySet;

        Task SetInspectionDirectoryAsync(string directory);
    }
}
