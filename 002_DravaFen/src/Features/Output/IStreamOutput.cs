using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Output
{
    /// <summary>
    /// One way of sending a stream (SRT, WebRTC, ...) that StreamOutput can pick.
    /// </summary>
    public interface IStreamOutput
    {
        event EventHandler<bool> IsStartedChanged;

        bool IsStarted { get; }

        Task StartAsync(object input);

        Task StopAsync();
    }
}
