using System.Collections.Generic;

namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A window that can be captured: its title and its handle as text.
    /// </summary>
    public record WindowDescription(string Name, string WindowHandle);

    /// <summary>
    /// A capture card and, for each of its inputs, the formats it offers.
    /// </summary>
    public record CaptureCardDescription(string Name, Dictionary<string, IEnumerable<string>> Formats);

    /// <summary>
    /// A network camera found on the local network.
    /// </summary>
    public record IPCameraDescription(string Name, string IPAddress);
}
