/*
 * The kinds of video input that IVideoInputFactory.Create can be asked for.
 */
namespace SoldeNia.WPF.Features.VideoInputs;

public enum VideoInputKind
{
    None,
    Rayfin,
}
