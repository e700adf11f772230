using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Finds the cameras that announce themselves over zero-configuration networking (mDNS).
    /// </summary>
    public interface IZeroConfDetector
    {
        Task<IEnumerable<CameraInfo>> GetCamerasAsync();
    }
}
