/*
 * Creates the video input that matches a given kind.
 */
namespace SoldeNia.WPF.Features.VideoInputs;

public interface IVideoInputFactory
{
    IVideoInput Create(VideoInputKind kind);
}
