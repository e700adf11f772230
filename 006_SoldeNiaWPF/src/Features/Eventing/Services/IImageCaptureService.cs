using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    /// <summary>
    /// Takes the still that goes with a new event.
    /// </summary>
    public interface IImageCaptureService
    {
        Task TakeImageAsync(CancellationToken cancellationToken = default);
    }
}
