using System.Threading.Tasks;

namespace SoldeNia.Nexus.Services
{
    /// <summary>
    /// The recording controls a Nexus survey program drives through the channel's Nexus server.
    /// </summary>
    public interface INexusRecorder
    {
        bool IsRecording { get; }

        /// <summary>
        /// Full path of the file being written, empty when not recording.
        /// </summary>
        string Path { get; }

        void Split(string name);

        Task StartAsync();

        Task StartAsync(string filename);

        Task StopAsync();
    }
}
