using System.Collections.Generic;
using System.Drawing;

namespace DravaFen.Features.Output
{
    /// <summary>
    /// The choices a stream output offers, handed to clients as output options.
    /// </summary>
    public interface IStreamConfiguration
    {
        IEnumerable<int> BitRates { get; }

        IEnumerable<double> FrameRates { get; }

        IEnumerable<Size> Resolutions { get; }
    }
}
