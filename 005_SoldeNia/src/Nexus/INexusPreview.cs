using System.Threading.Tasks;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// The channel preview as the Nexus service uses it: stills on request.
    /// </summary>
    public interface INexusPreview
    {
        bool IsStarted { get; }

        /// <summary>
        /// Saves a still of the preview to the path; false when none could be taken.
        /// </summary>
        Task<bool> TakeFramegrabAsync(string path);
    }
}
