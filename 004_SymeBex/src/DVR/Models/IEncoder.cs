using MPLATFORMLib;
using System.Drawing;

namespace SymeBex.DVR.Models
{
    /// <summary>
    /// Model for recording the input to the specified path and scaling to match the target bitrate and fps
    /// </summary>
    public interface IEncoder
    {
        /// <summary>
        /// Force scaling to 720x480 at 29.97 fps.
        /// </summary>
        bool ForceScaling { get; set; }

        /// <summary>
        /// Prefer the GPU encoder.
        /// </summary>
        bool UseGPU { get; set; }

        /// <summary>
        /// Returns the encoder state.
        /// </summary>
        eMState GetState();

        /// <summary>
        /// Makes the encoder split the recording at the specified interval.
        /// </summary>
        void SetSplitTime(TimeSpan splitTime);

        /// <summary>
        /// Tells the encoder to guess an encoding based on the type of input being passed. Returns right after the encoder starts executing.
        /// Check the state of the encoder to verify it was a success.
        /// </summary>
        Task<ITransport> StartAsync(Func<string> path, IMObject input);

        /// <summary>
        /// Starts recording with the passed media params.
        /// </summary>
        Task<ITransport> StartAsync(Func<string> path, IMObject input, string codec, string bitrate, Size resolution, double fps, string protocol);
    }
}
