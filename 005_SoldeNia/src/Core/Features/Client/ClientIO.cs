using System.Collections.Generic;
using System.Drawing;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// What a station can take in and send out, as its client state reports it.
    /// </summary>
    public record ClientIO(InputOptions Inputs, OutputOptions Outputs);

    public record InputOptions(
        IEnumerable<CaptureCardDescription> CaptureCards,
        IEnumerable<IPCameraDescription> IPCameras,
        IEnumerable<WindowDescription> Windows,
        IEnumerable<IPCameraDescription> RayfinCameras);

    public record OutputOptions(
        Dictionary<TransmissionTypes, IEnumerable<string>> Encoders,
        IEnumerable<ServerId> Servers,
        IEnumerable<int> BitRates,
        IEnumerable<Size> Resolutions,
        IEnumerable<double> FrameRates);
}
