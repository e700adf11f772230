/*
 * Turns a VideoInputKind into an IVideoInput. As written, Create throws
 * ArgumentOutOfRangeException for any kind, so VideoWindow's catch sets SelectedInput to null.
 */
namespace SoldeNia.WPF.Features.VideoInputs;

public class VideoInputFactory : IVideoInputFactory
{
    private readonly IServiceProvider services;

    public VideoInputFactory(IServiceProvider services)
    {
        this.services = services;
    }

    public IVideoInput Create(VideoInputKind kind)
    {
        throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown video input kind.");
    }
}
